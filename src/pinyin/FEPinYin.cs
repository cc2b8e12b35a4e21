/*
 * Fills readings through the Chinese input-method engine, falling back to the character library
 * when the engine cannot be created. GetLongPinYin splits the notes into runs of Chinese
 * characters and dashes. GetSegmentPinYin converts a run in chunks of up to 20 notes that overlap
 * by 5, and CompareList reconciles the overlapping notes between consecutive chunks.
 * GetShortPinYin makes the engine call for one chunk and maps the returned readings back to notes.
 * The engine instance is created and opened once, then shared by all calls.
 */
using NLog;
using System;
using System.Runtime.InteropServices;
using System.Text;
using System.Collections.Generic;
using System.Windows.Controls;
using System.Linq;
using dalroren.pinyin.Helper;

namespace dalroren.pinyin
{
    public static class FEPinYin
    {
        private static readonly Logger Logger = LogManager.GetCurrentClassLogger();

        /// <summary>
        /// Created on first access and opened straight afterwards; reading FELang inside the getter
        /// returns the instance just stored. If creation or opening throws, the error is logged and
        /// the cached value is returned, which is null when creation failed.
        /// </summary>
        internal static IFELanguage FELang
        {
            get
            {
                try
                {
                    if (_iFELanguage == null)
                    {
                        _iFELanguage = new MSIME_China() as IFELanguage;
                        FELang.Open();
                    }
                }
                catch (Exception ex)
                {
                    Logger.Error(ex);
                }

                return _iFELanguage;
            }
        }
        private static IFELanguage _iFELanguage;

        private static void AddToList(List<BeatItem> src_list, List<BeatItem> des_list, int index)
        {
            for (int i = index; i < src_list.Count; i++)
            {
                des_list.Add(src_list[i]);
            }
        }

        /// <summary>
        /// Emits notes of last_list into des_list: first those from start_index up to its final
        /// count entries, then one note for each of those final count entries, which are also the
        /// first count entries of current_list. Does nothing when last_list is shorter than count,
        /// as for the first chunk.
        /// </summary>
        private static void CompareList(List<BeatItem> current_list, List<BeatItem> last_list, List<BeatItem> des_list, int count, int start_index)
        {
            if (last_list.Count < count)
            {
                return;
            }

            for (int i = start_index; i < last_list.Count - count; i++)
            {
                des_list.Add(last_list[i]);
            }

            for (int i = 0; i < count; i++)
            {
                int last_index = last_list.Count - count + i;

                BeatItem one_item_in_new = current_list[i];
                BeatItem one_item_in_last = last_list[last_index];
                // Where both chunks agree on a reading, the earlier chunk's note is kept.
                if (one_item_in_new.RecommandPinyin == one_item_in_last.RecommandPinyin)
                {
                    des_list.Add(one_item_in_last);
                }
                else
                {
                    //应该用新的替换掉上一段的
                    List<BeatItem> temp_list = new List<BeatItem>();
                    // When they disagree, a window of up to 4 preceding notes plus up to 5 notes
                    // from current_list, starting at this one, is converted again, and the
                    // disputed note is taken at position index. For example, last_index 17 takes
                    // notes 13 to 16, so index is 4.
                    int start_new = last_index > 4 ? last_index - 4 : 0;
                    for (int j = start_new; j < last_index; j++)
                    {
                        temp_list.Add(last_list[j]);
                    }
                    int index = temp_list.Count;

                    int new_count = i + 5 > current_list.Count ? current_list.Count : i + 5;
                    for (int j = i; j < new_count; j++)
                    {
                        temp_list.Add(current_list[j]);
                    }

                    List<BeatItem> new_temp_list = GetShortPinYin(temp_list);

                    des_list.Add(new_temp_list[index]);
                }
            }
        }

        //to convert from the pinyin lib
        public static List<BeatItem> GetPinyinByPinYinConverter(List<BeatItem> beat_items)
        {
            List<BeatItem> lstResult = new List<BeatItem>();

            for (int i = 0; i < beat_items.Count; i++)
            {
                BeatItem item = beat_items[i];

                char c = item.Lyric[0];
                // Anything outside U+4E00 to U+9FA5, dashes included, gets an empty reading.
                if (c < 0x4e00 || c > 0x9fa5)
                {
                    item.RecommandPinyin = "";
                    lstResult.Add(item);
                    continue;
                }

                Microsoft.International.Converters.PinYinConverter.ChineseChar py =
                    new Microsoft.International.Converters.PinYinConverter.ChineseChar(c);

                if (py.PinyinCount > 0)
                {
                    string PinYin = py.Pinyins[0];

                    // Only the first listed reading is used, and dropping its last character
                    // removes the tone digit; for example, "HAO3" becomes "hao".
                    PinYin = PinYin.Remove(PinYin.Length - 1, 1).ToLower();
                    item.RecommandPinyin = PinYin;
                }
                else
                {
                    item.RecommandPinyin = "";
                }

                lstResult.Add(item);
            }
            return lstResult;
        } 



        public static List<BeatItem> GetLongPinYin(List<BeatItem> beat_items)
        {
            // Without the engine, the whole list goes to the character library instead.
            if (FELang == null)
            {
                return GetPinyinByPinYinConverter(beat_items);
            }

            List<BeatItem> lstResult = new List<BeatItem>();

            //将每一个片断进行转换，返回List<BeatItem>
            List<BeatItem> list_items = new List<BeatItem>();
            // Runs are split as in DictionaryPinyin.GetPinyin: each run is flushed when a
            // non-Chinese note or the last note is reached, so readings stay in input order.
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

        private static List<BeatItem> GetSegmentPinYin(List<BeatItem> beat_items)
        {
            List<BeatItem> lstResult = new List<BeatItem>();

            //按段落获取所有的拼音 每20个字进行一次获取
            int count = beat_items.Count;
            List<BeatItem> temp_list = new List<BeatItem>();
            List<BeatItem> last_list = new List<BeatItem>();
            List<BeatItem> new_temp_list = new List<BeatItem>();

            // try_count becomes 5 once anything has been emitted, so later CompareList calls skip
            // the first 5 notes of the previous chunk, which were already emitted as the overlap
            // before it.
            int try_count = 0;
            for (int i = 0; i < count; i++)
            {
                temp_list.Add(beat_items[i]);

                if (temp_list.Count >= 20 || i == count - 1)
                {
                    new_temp_list = GetShortPinYin(temp_list);
                    CompareList(new_temp_list, last_list, lstResult, 5, try_count);
                    if (lstResult.Count > 0)
                    {
                        try_count = 5;
                    }

                    if (i == count - 1)
                    {
                        // A run of at most 20 notes is a single chunk with nothing emitted yet, so
                        // it is copied whole. Otherwise, the first 5 notes of the final chunk were
                        // just emitted by CompareList and are skipped.
                        int start_index = count < 21 ? 0 : 5;
                        AddToList(new_temp_list, lstResult, start_index);
                        break;
                    }

                    last_list.Clear();
                    last_list.AddRange(new_temp_list);

                    new_temp_list.Clear();
                    temp_list.Clear();
                    // Stepping back 5 makes the next chunk start on the last 5 notes of this one.
                    // For example, chunk 0 to 19 is followed by 15 to 34, and notes 15 to 19 are
                    // reconciled by CompareList.
                    i = i - 5;
                }
            }

            return lstResult;
        }

        //每次调用输入法获取拼音时长度有限，所以这里必须控制20个字一组
        private static unsafe List<BeatItem> GetShortPinYin(List<BeatItem> beat_items)
        {
            List<BeatItem> lstResult = new List<BeatItem>();

            //不计算"-"的拼音,将所有要计算拼音的字符串进行拼接
            string chinese_str = "";
            // Dash positions are recorded so that dashes can be left out of the engine input and
            // put back afterwards.
            List<int> dash_index = new List<int>();
            for (int i = 0; i < beat_items.Count; i++)
            {
                BeatItem item = beat_items[i];
                if (item.Lyric[0] != '-')
                {
                    chinese_str += item.Lyric[0];
                    continue;
                }

                dash_index.Add(i);
            }

            //计算所有非"-"字符的拼音
            if (chinese_str.Length > 0)
            {
                // The engine fills pMorResult with one output string for the whole input and a
                // position table marking where each input character's reading begins and ends.
                NativeMethods.MORRSLT* pMorResult;
                // FELANG_REQ_REV, FELANG_CMODE_PINYIN
                FELang.GetJMorphResult(0x00030000u, 0x00000100u, chinese_str.Length, chinese_str, IntPtr.Zero,
                    out pMorResult);

                unsafe
                {
                    char* pszyt = pMorResult->pwchOutput;
                    ushort* Len = pMorResult->paMonoRubyPos;
                    int L1 = 0;
                    int L2;

                    //拼音字符串数组
                    int list_index = 0;
                    for (int i = 0; i < chinese_str.Length; i++)
                    {
                        // Advancing the pointer before reading takes entry i + 1, so the reading
                        // of character i spans output positions L1 to L2, with L1 starting at 0.
                        // For example, entries 0, 3, 6 give spans [0,3) and [3,6).
                        L2 = *(Len += 1);
                        string py = ToASCII(new StringBuilder(new string(pszyt, L1, L2 - L1)));

                        // Dash notes are skipped so that each reading goes to the next non-dash
                        // note, matching the order of chinese_str.
                        while (list_index < beat_items.Count)
                        {
                            if (beat_items[list_index].Lyric[0] == '-')
                                list_index++;
                            else
                                break;
                        }

                        if (list_index >= beat_items.Count)
                        {
                            return lstResult;
                        }

                        BeatItem one_item = beat_items[list_index];
                        one_item.RecommandPinyin = py;
                        list_index++;

                        lstResult.Add(one_item);

                        L1 = L2;
                    }
                }

                //很重要，调用GetJMorphResult之后，一定要释放掉内存。
                Marshal.FreeCoTaskMem((IntPtr)pMorResult);
            }


            //计算"-"的拼音
            for (int i = 0; i < dash_index.Count; i++)
            {
                // Each dash note gets an empty reading and is inserted at the list position equal
                // to its index in the input, working from the first recorded dash to the last.
                BeatItem one_item = beat_items[dash_index[i]];
                one_item.RecommandPinyin = "";
                lstResult.Insert(dash_index[i], one_item);
            }

            return lstResult;
        }

        public static bool IsValidChineseString(string value)
        {
            // Null, empty or whitespace input throws ArgumentOutOfRangeException rather than
            // returning false. Any character outside U+4E00 to U+9FA5, a dash included, makes the
            // result false.
            if (string.IsNullOrWhiteSpace(value))
                throw new ArgumentOutOfRangeException();
            foreach (var c in value)
                if (c < 0x4e00 || c > 0x9fa5)
                    return false;

            return true;
        }

        public static bool IsValidChineseChar(char value)
        {
            // Unlike IsValidChineseString, this accepts a dash so that it stays inside a run.
            if (value == '-') return true;
            if (value < 0x4e00 || value > 0x9fa5) return false;
            return true;
        }


        private static string ToASCII(StringBuilder pinYinBuilder)
        {
            // An empty reading, or one starting with a NUL character, becomes an empty string.
            if (string.IsNullOrEmpty(pinYinBuilder.ToString()) || pinYinBuilder[0] == '\0')
                return string.Empty;
            for (int i = 0; i < pinYinBuilder.Length; i++)
            {
                // Tone-marked vowels are replaced in place by the plain letter, ü and its toned
                // forms become u, and the script ɡ becomes g; for example, "nǚ" becomes "nu".
                switch (pinYinBuilder[i])
                {
                    case 'à':
                    case 'á':
                    case 'ā':
                    case 'ă':
                    case 'ǎ':
                        pinYinBuilder[i] = 'a';
                        break;
                    case 'è':
                    case 'é':
                    case 'ē':
                    case 'ĕ':
                    case 'ě':
                        pinYinBuilder[i] = 'e';
                        break;
                    case 'ì':
                    case 'í':
                    case 'ī':
                    case 'ĭ':
                    case 'ǐ':
                        pinYinBuilder[i] = 'i';
                        break;
                    case 'ò':
                    case 'ó':
                    case 'ō':
                    case 'ŏ':
                    case 'ǒ':
                        pinYinBuilder[i] = 'o';
                        break;
                    case 'ù':
                    case 'ú':
                    case 'ü':
                    case 'ū':
                    case 'ŭ':
                    case 'ǔ':
                    case 'ǖ':
                    case 'ǘ':
                    case 'ǚ':
                    case 'ǜ':
                        pinYinBuilder[i] = 'u';
                        break;
                    case 'ɡ':
                        pinYinBuilder[i] = 'g';
                        break;
                }
            }

            return pinYinBuilder.ToString();
        }
    }
}
