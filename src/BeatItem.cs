using dalroren.utility;
using System;

namespace dalroren
{
    [Serializable]
    public struct BeatItem : IEquatable<BeatItem>
    {

        public enum style
        {
            none,
            breath,
            rest,
        }

        public static readonly int TrackCount = 128;

        //! int ID 标识ID
        public int ID;
        //! string Lyric 歌词
        public string Lyric;
        //! string Pinyin 拼音
        public string Pinyin;
        //! string RecommandPinyin 系统推荐 的拼音
        public string RecommandPinyin;
        //! long StartTick 起始位置
        public long StartTick;
        //! int Duration 长度
        public int Duration;
        //! int Track 音符轨道
        public int Track;
        //! double PreTime 音前时间
        public double PreTime;
        //! double PostTime 音尾时间
        public double PostTime;
        //! style Style 音节风格
        public style Style;
        //! byte Velocity 音符强弱
        public byte Velocity;

        public static int GetBeatLen(int denominator)
        {
            return 128 / denominator;
        }

        public static byte TrackToMidiNoteNumber(int track)
        {
            return (byte)track;
        }

        public static int NoteNumberToTrack(int noteNumber)
        {
            return noteNumber;
        }

        public bool Equals(BeatItem other)
        {
            bool ret = true;
            ret &= (ID == other.ID);
            ret &= (Lyric == other.Lyric);
            ret &= (StartTick == other.StartTick);
            ret &= (Duration == other.Duration);
            ret &= (Track == other.Track);
            ret &= (Pinyin == other.Pinyin);
            ret &= (PreTime == other.PreTime);
            ret &= (PostTime == other.PostTime);
            ret &= (Style == other.Style);
            ret &= (Velocity == other.Velocity);
            return ret;
        }
    }
}
