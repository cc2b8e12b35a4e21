/*
 * Maps a MIDI program number (0–127) to a display name that holds a Chinese and an English label,
 * in General MIDI order. One static sorted list is built the first time GetName gets an in-range
 * number, and every later call reuses it. The list is keyed 1–128, so the lookup adds one to the
 * zero-based program number. Numbers above 127 return an empty string before the table is touched,
 * so they never reach the lookup. Callers need no setup and keep no instance state.
 */
using System;

namespace dalroren.Instruments
{
    /// <summary>
    /// Holds only static state, so an instance would carry nothing and every lookup goes through
    /// the static GetName.
    /// </summary>
    public class InstrumentNames
    {
        /// <summary>
        /// Name table keyed by one-based program number (1–128). It stays null until the first
        /// GetName call with a number in range, and all later calls then share it.
        /// </summary>
        static private System.Collections.Generic.SortedList<int, string> instruments = null;

        /// <summary>
        /// Returns the name for a zero-based program number and builds the table on first use. The
        /// parameter is a byte, so negative values cannot arrive and the only out-of-range case is
        /// 128–255.
        /// </summary>
        public static string GetName(byte program)
        {
            // Rejects 128–255 with an empty string. Without this check, program + 1 would be
            // 129–256, keys the table lacks, and the indexer would throw KeyNotFoundException.
            if(program > 127)
                return string.Empty;

            // The null check makes the fill below run once; after that the populated list is
            // reused unchanged.
            if (instruments == null)
            {
                // Entries are added in ascending key order, so each Add lands at the end of the
                // sorted list and does not shift earlier items. Add throws ArgumentException on a
                // repeated key, so each key from 1 to 128 must appear exactly once.
                instruments = new System.Collections.Generic.SortedList<int, string>();

                // Keys follow the General MIDI program list, counted from one, in families of
                // eight: keys 1–8 are pianos, 9–16 chromatic percussion, 17–24 organs, 25–32
                // guitars, 33–40 basses, 41–48 strings, 49–56 ensembles, 57–64 brass, 65–72 reeds
                // and 73–80 pipes.
                instruments.Add(1, "大钢琴 Acoustic Grand Piano");
                instruments.Add(2, "亮音大钢琴 Bright Acoustic Piano");
                instruments.Add(3, "电钢琴 Electric Grand Piano");
                instruments.Add(4, "酒吧钢琴 Honky Tonk Piano");
                instruments.Add(5, "练习音钢琴 Rhodes Piano");
                instruments.Add(6, "合唱加钢琴 Chorused Piano");
                instruments.Add(7, "拨弦古钢琴 Harpsichord");
                instruments.Add(8, "击弦古钢琴 Clavinet");
                instruments.Add(9, "钢片琴 Celesta");
                instruments.Add(10, "钟琴 Glockenspiel");
                instruments.Add(11, "八音盒 Music Box");
                instruments.Add(12, "电颤琴 Vibraphone");
                instruments.Add(13, "马林巴 Marimba");
                instruments.Add(14, "木琴 Xylophone");
                instruments.Add(15, "管钟 Tubular Bells");
                instruments.Add(16, "扬琴 Dulcimer");
                instruments.Add(17, "击杆风琴 Hammond Organ");
                instruments.Add(18, "打击型风琴 Percussive Organ");
                instruments.Add(19, "摇滚风琴 Rock Organ");
                instruments.Add(20, "管风琴 Church Organ");
                instruments.Add(21, "簧风琴 Reed Organ");
                instruments.Add(22, "手风琴 Accordion");
                instruments.Add(23, "口琴 Harmonica");
                instruments.Add(24, "探戈手风琴 Tango Accordian");
                instruments.Add(25, "尼龙弦吉他 Acoustic Guitar nylon");
                instruments.Add(26, "钢弦吉他 Acoustic Guitar steel");
                instruments.Add(27, "爵士乐电吉他 Electric Guitar jazz");
                instruments.Add(28, "清音电吉他 Electric Guitar clean");
                instruments.Add(29, "弱音电吉他 Electric Guitar muted");
                instruments.Add(30, "驱动音效吉他 Overdriven Guitar");
                instruments.Add(31, "失真音效吉他 Distortion Guitar");
                instruments.Add(32, "吉他泛音 Guitar Harmonics");
                instruments.Add(33, "原声贝司 Acoustic Bass");
                instruments.Add(34, "指拨电贝司 Electric Bass finger");
                instruments.Add(35, "拨片拨电贝司 Electric Bass pick");
                instruments.Add(36, "无品贝司 Fretless Bass");
                instruments.Add(37, "击弦贝司1 Slap Bass 1");
                instruments.Add(38, "击弦贝司2 Slap Bass 2");
                instruments.Add(39, "合成贝司1 Synth Bass 1");
                instruments.Add(40, "合成贝司2 Synth Bass 2");
                instruments.Add(41, "小提琴 Violin");
                instruments.Add(42, "中提琴 Viola");
                instruments.Add(43, "大提琴 Cello");
                instruments.Add(44, "低音提琴 Contrabass");
                instruments.Add(45, "弦乐震音 Tremolo Strings");
                instruments.Add(46, "弦乐拨奏 Pizzicato Strings");
                instruments.Add(47, "竖琴 Orchestral Harp");
                instruments.Add(48, "定音鼓 Timpani");
                instruments.Add(49, "弦乐合奏1 String Ensemble 1");
                instruments.Add(50, "弦乐合奏2 String Ensemble 2");
                instruments.Add(51, "合成弦乐1 SynthStrings 1");
                instruments.Add(52, "合成弦乐2 SynthStrings 2");
                // The escaped quotes belong to the label text, so the stored name contains literal
                // quotation marks.
                instruments.Add(53, "合唱\"啊\"音 Choir Aahs");
                instruments.Add(54, "人声\"嘟\"音 Voice Oohs");
                instruments.Add(55, "合荿人声 Synth Voice");
                instruments.Add(56, "乐队打击乐 Orchestra Hit");
                instruments.Add(57, "小号 Trumpet");
                instruments.Add(58, "长号 Trombone");
                instruments.Add(59, "大号 Tuba");
                instruments.Add(60, "弱音小号 Muted Trumpet");
                instruments.Add(61, "圆号 French Horn");
                instruments.Add(62, "铜管组 Brass Section");
                instruments.Add(63, "合成铜管1 Synth Brass 1");
                instruments.Add(64, "合成铜管2 Synth Brass 2");
                instruments.Add(65, "高音萨克斯 Soprano Sax");
                instruments.Add(66, "中音萨克斯 Alto Sax");
                instruments.Add(67, "次中音萨克斯 Tenor Sax");
                instruments.Add(68, "上低音萨克斯 Baritone Sax");
                instruments.Add(69, "双簧管 Oboe");
                instruments.Add(70, "英国管 English Horn");
                instruments.Add(71, "大管 Bassoon");
                instruments.Add(72, "单簧管 Clarinet");
                instruments.Add(73, "短笛 Piccolo");
                instruments.Add(74, "长笛 Flute");
                instruments.Add(75, "竖笛 Recorder");
                instruments.Add(76, "排笛 Pan Flute");
                instruments.Add(77, "吹瓶口 Bottle Blow");
                instruments.Add(78, "尺八 Skakuhachi");
                instruments.Add(79, "哨 Whistle");
                instruments.Add(80, "洋埙 Ocarina");
                // Keys 81–104 are the synth lead, synth pad and synth effects families. Their
                // English labels give only the patch name, without the family word.
                instruments.Add(81, "方波 square");
                instruments.Add(82, "锯齿波 sawtooth");
                instruments.Add(83, "汽笛风琴 calliope lead");
                instruments.Add(84, "吹管 chiff lead");
                instruments.Add(85, "吉他 charang");
                instruments.Add(86, "人声 voice");
                instruments.Add(87, "五度 fifths");
                instruments.Add(88, "低音加主音 bass lead");
                instruments.Add(89, "新时代 new age");
                instruments.Add(90, "暖音 warm");
                instruments.Add(91, "复合成 polysynth");
                instruments.Add(92, "合唱 choir");
                instruments.Add(93, "弓弦 bowed");
                instruments.Add(94, "金属 metallic");
                instruments.Add(95, "光环 halo");
                instruments.Add(96, "扫弦 sweep");
                instruments.Add(97, "雨 rain");
                instruments.Add(98, "音轨 soundtrack");
                instruments.Add(99, "水晶 crystal");
                instruments.Add(100, "大气 atmosphere");
                instruments.Add(101, "亮音 brightness");
                instruments.Add(102, "小妖 goblins");
                instruments.Add(103, "回声 echoes");
                instruments.Add(104, "科幻 sci fi");
                // Keys 105–112 are ethnic instruments, 113–120 percussive patches and 121–128
                // sound effects. Key 128 closes the table.
                instruments.Add(105, "锡塔尔 Sitar");
                instruments.Add(106, "班卓 Banjo");
                instruments.Add(107, "三味线 Shamisen");
                instruments.Add(108, "筝 Koto");
                instruments.Add(109, "卡林巴 Kalimba");
                instruments.Add(110, "风笛 Bagpipe");
                instruments.Add(111, "古提琴 Fiddle");
                instruments.Add(112, "唢呐 Shanai");
                instruments.Add(113, "铃铛 Tinkle Bell");
                instruments.Add(114, "拉丁打铃 Agogo");
                instruments.Add(115, "钢鼓 Steel Drums");
                instruments.Add(116, "木块 Woodblock");
                instruments.Add(117, "太鼓 Taiko Drum");
                instruments.Add(118, "桶鼓 Melodic Tom");
                instruments.Add(119, "合成鼓 Synth Drum");
                instruments.Add(120, "镲波形反转 Reverse Cymbal");
                instruments.Add(121, "磨弦声 Guitar Fret Noise");
                instruments.Add(122, "呼吸声 Breath Noise");
                instruments.Add(123, "海浪声 Seashore");
                instruments.Add(124, "鸟鸣声 Bird Tweet");
                instruments.Add(125, "电话铃声 Telephone Ring");
                instruments.Add(126, "直升机声 Helicopter");
                instruments.Add(127, "鼓掌声 Applause");
                instruments.Add(128, "枪声 Gunshot");
            }

            // Turns the zero-based program into the one-based key: program 0 gives key 1 (the
            // grand piano), 40 gives 41 (the violin), and 127 gives 128 (the gunshot). The range
            // check above guarantees that the key exists.
            return instruments[program + 1];
        }

    }
}
