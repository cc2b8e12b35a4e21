/*
 * Holds parsed lyric data: a header record, lines, and the timed units within each line. ParseLine
 * fills a LyricLine from KRC text by turning every <start,duration,type>text group into a unit and
 * then repairing overlapping or overrunning timings. ParseLrcLine instead keeps one timestamp and
 * the rest of the line as a single untimed unit. The content_ and text_ strings act as caches: the
 * parsers set content_ to the input and clear text_, and GetContent and GetText rebuild them from
 * the units when they are empty.
 */
using dalroren.CommonControl;
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.Text.RegularExpressions;
using System.Windows;
using System.Xml.Schema;

namespace dalroren
{
    /// <summary>
    /// 歌词单元数据类型
    /// </summary>
    public class LyricUnit
    {
        /// <summary>
        /// StartTime and Duration are checked against the owning line's duration_ in
        /// FormatLyricUnits, so they act as offsets within the line; LRC units keep both at zero.
        /// </summary>
        public int StartTime;
        public int Duration;
        public uint Type;
        public string Text;
    }

    /// <summary>
    /// 歌词头部信息
    /// </summary>
    public class LyricHeader
    {
        public string ID;
        public string Artist;
        public string Title;
        public string Editor;
        public string Hash;
        public string Album;
        public string QQ;
        public string Sign;
        public int TotalDuration;
        public int Offset;
    }

    /// <summary>
    /// 歌词行数据类型
    /// </summary>
    public class LyricLine
    {
        public LyricLine()
        {
            lyricUnits_ = new List<LyricUnit>();
        }

        private static readonly NLog.Logger Logger = NLog.LogManager.GetCurrentClassLogger();

        /// <summary>
        /// Each match is one unit: a start, a duration that may carry leading minus signs, a type,
        /// then text up to the next '&lt;'.
        /// </summary>
        static private string krcWordRegex_ = @"\<(\d+)\,(-*\d+)\,(\d+)\>([^\<]*)";
        /// <summary>
        /// The timestamp group can repeat, but a .NET group's Value holds only its last repetition,
        /// so a line tagged [00:01.00][00:05.00] gets the 5-second start.
        /// </summary>
        static private string lrcLineRegex_ = @"^((\[(\d{1,3}):(\d{1,2})\.(\d{1,2})\])+)(.*)[\r\n]*$";

        /// <summary>
        /// 解析行
        /// </summary>
        /// <param name="line"></param>
        /// <returns></returns>
        public bool ParseLine(string line)
        {
            // Clears the previous parse so a LyricLine can be reused; startTime_ and duration_
            // keep their values, and FormatLyricUnits checks unit ends against that duration_.
            lyricUnits_.Clear();
            content_ = line;
            text_ = string.Empty;
            return ParseWord(line);
        }

        /// <summary>
        /// 将字符串转换为数字类型
        /// </summary>
        public static int StringToInt(string value)
        {
            // Only format errors map to 0; Convert turns a null string into 0, and an overflowing
            // number raises an exception to the caller.
            try
            {
                return Convert.ToInt32(value);
            }
            catch (FormatException)
            {
                return 0;
            }
        }

        /// <summary>
        /// 将字符串转换为数字类型
        /// </summary>
        public static uint StringToUInt(string value)
        {
            try
            {
                return Convert.ToUInt32(value);
            }
            catch (FormatException)
            {
                return 0;
            }
        }

        public bool ParseLrcLine(string line)
        {
            lyricUnits_.Clear();
            content_ = line;
            text_ = string.Empty;

            Match match = Regex.Match(line, lrcLineRegex_);
            if (match != null && match.Success)
            {
                int min = StringToInt(match.Groups[3].Value);
                int sec = StringToInt(match.Groups[4].Value);
                int ms = StringToInt(match.Groups[5].Value);
                // Centiseconds become milliseconds: [01:02.50] gives 60000 + 2000 + 500 = 62500.
                int start = min * 60 * 1000 + sec * 1000 + ms * 10;

                SetStartTime(start);

                LyricUnit unit = new LyricUnit();
                unit.StartTime = 0;
                unit.Duration = 0;
                unit.Type = 0;
                unit.Text = match.Groups[6].Value;

                // A timestamp-only line still counts as parsed but has no units.
                if (unit.Text.Length > 0)
                {
                    lyricUnits_.Add(unit);
                }

                return true;
            }

            return false;
        } 

        /// <summary>
        /// 添加歌词单元
        /// </summary>
        /// <param name="unit"></param>
        public void AddUnit(LyricUnit unit)
        {
            lyricUnits_.Add(unit);
        }

        /// <summary>
        /// 获取单元数据
        /// </summary>
        /// <param name="index"></param>
        /// <returns></returns>
        public LyricUnit GetUnit(int index)
        {
            // An index past the end returns a new empty unit instead of throwing, and that unit is
            // not added to the line.
            if (index >= lyricUnits_.Count)
            {
                return new LyricUnit() ;
            }

            return lyricUnits_[index];
        }

        /// <summary>
        /// 获取数据量
        /// </summary>
        /// <returns></returns>
        public int GetUnitCount()
        {
            return lyricUnits_.Count;
        }

        /// <summary>
        /// 获取行的开始时间
        /// </summary>
        /// <returns></returns>
        public int GetStartTime()
        {
            return startTime_;
        }

        public void SetStartTime(int start)
        {
            startTime_ = start;
        }

        public int GetDuration()
        {
            return duration_;
        }

        public void SetDuration(int duration)
        {
            duration_ = duration;
        }

        public List<LyricUnit> lyricUnits_ { get; set; }

        public int startTime_ { get; set; }

        public int duration_ { get; set; }

        public string content_ { get; set; }

        public string text_ { get; set; }

        /// <summary>
        /// 获取行的所有内容
        /// </summary>
        /// <returns></returns>
        public string GetContent()
        {
            // Lazy rebuild: the parsers set content_ to the raw input, while SetText empties it so
            // the next call rebuilds it from the units.
            if (string.IsNullOrEmpty(content_))
            {
                UpdateContent();
            }

            return content_;
        }

        /// <summary>
        /// 获取行的所有文本
        /// </summary>
        /// <returns></returns>
        public string GetText()
        {
            if (string.IsNullOrEmpty(text_))
            {
                UpdateText();
            }

            return text_;
        }

        /// <summary>
        /// Changes only the cached text; the units are untouched, so rebuilt content and a later
        /// UpdateText still reflect the units rather than this text.
        /// </summary>
        public void SetText(string text)
        {
            text_ = text;
            content_ = string.Empty;
        }

        /// <summary>
        /// 更新歌词文本
        /// </summary>
        public void UpdateText()
        {
            text_ = string.Empty;
            foreach (var unit in lyricUnits_)
            {
                text_ += unit.Text;
            }
        }

        /// <summary>
        /// 更新歌词内容
        /// </summary>
        public void UpdateContent()
        {
            // Example: a line at 1000 ms lasting 2000 ms with one unit (0, 300, 0, "a") yields
            // "[1000,2000]<0,300,0>a".
            string temp = string.Format("[{0},{1}]", startTime_, duration_);

            try
            {
                foreach (var unit in lyricUnits_)
                {
                    temp += string.Format("<{0},{1},{2}>{3}",
                        unit.StartTime, unit.Duration, unit.Type, unit.Text);
                }
            }
            catch (Exception e)
            {
                Logger.Error(e);
            }

            content_ = temp;
        }

        /// <summary>
        /// 解析歌词数据，krc格式
        /// </summary>
        /// <param name="word"></param>
        /// <returns></returns>
        public bool ParseWord(string word)
        {
            foreach (Match match in Regex.Matches(word, krcWordRegex_))
            {
                LyricUnit unit = new LyricUnit();
                unit.StartTime = StringToInt(match.Groups[1].Value);
                int duration = StringToInt(match.Groups[2].Value);
                // Negative durations are clamped to zero.
                unit.Duration = duration < 0 ? 0 : duration;
                unit.Type = StringToUInt(match.Groups[3].Value);
                unit.Text = match.Groups[4].Value;

                // Units with empty text are dropped, so the unit count can be smaller than the
                // match count.
                if (unit.Text.Length > 0)
                {
                    lyricUnits_.Add(unit);
                }
            }

            FormatLyricUnits();
            // Returns true even when nothing matched, which leaves the line with no units.
            return true;
        }

        /// <summary>
        /// 修正逻辑错误的数据：开始时间早于前一单元的结束时间，或结束时间超过当前行长度
        /// </summary>
        private void FormatLyricUnits()
        {
            // start is the end of the last unit that passed unchanged, and only that branch
            // advances it.
            int start = 0;
            foreach (var unit in lyricUnits_)
            {
                // Example with duration_ 1000: after (0,300), a unit (200,100) starts too early
                // and becomes (300,0), and a unit (900,200) runs past 1000 and keeps its start
                // with duration 0.
                if (start > unit.StartTime)
                {
                    unit.StartTime = start;
                    unit.Duration = 0;
                }
                else if (unit.StartTime + unit.Duration > duration_)
                {
                    unit.Duration = 0;
                }
                else
                {
                    start = unit.StartTime + unit.Duration;
                }
            }
        }
    }
}
