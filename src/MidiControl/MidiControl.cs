/*
 * Provides a fixed lookup table of MIDI control-change controller numbers. Each number is paired
 * with an English name, a Chinese name and a NumberType. MidiControlType is the record for one
 * controller. MidiControlChangeList builds one shared instance whose constructor fills a sorted
 * list keyed by controller number. GetControlType reports whether a number is OnOff or line, and
 * falls back to line for any number not in the table. The table is built once, when the class is
 * first used, and nothing in this file changes it afterwards.
 */
using System.Collections.Generic;

namespace dalroren.MidiControl
{
    /// <summary>
    /// Plain data holder for one controller entry. All four properties are set by the constructor
    /// and stay writable, so code holding an entry taken from control_list can change the shared
    /// table.
    /// </summary>
    public class MidiControlType
    {
        /// <summary>
        /// Classification returned by GetControlType. In the table, OnOff is given to controllers
        /// 64 to 67 and 120 to 127, and line is given to every other entry, including 68 and 69.
        /// </summary>
        public enum NumberType
        {
            line,
            OnOff
        }

        /// <summary>
        /// Copies the arguments unchanged; number is stored as event_number, and in every table
        /// entry it equals the key the entry is stored under.
        /// </summary>
        public MidiControlType(string name, string cz_name, int number, NumberType type)
        {
            this.name = name;
            this.cz_name = cz_name;
            this.event_number = number;
            this.number_type = type;
        }

        /// <summary>
        /// name holds the English label and cz_name the Chinese label, each exactly as written in
        /// the table, including any trailing spaces.
        /// </summary>
        public string name { get; set; }
        public string cz_name { get; set; }
        public int event_number { get; set; }
        public NumberType number_type { get; set; }
    }

    /// <summary>
    /// Singleton holding the controller table. The constructor is private, so the only instance is
    /// the static _instance, reached through Get.
    /// </summary>
    public class MidiControlChangeList
    {
        public static MidiControlChangeList Get()
        {
            return _instance;
        }

        /// <summary>
        /// Takes a byte, so any value from 0 to 255 can be asked for; it widens to the int key.
        /// Numbers absent from the table, such as 3, 20 to 31 or anything above 127, fall through
        /// to line rather than throwing. For example, 64 returns OnOff and 3 returns line.
        /// </summary>
        public static MidiControlType.NumberType GetControlType(byte number)
        {
            // ContainsKey is checked first because the SortedList indexer throws for a missing
            // key.
            if (Get().control_list.ContainsKey(number))
            {
                return Get().control_list[number].number_type;
            }

            return MidiControlType.NumberType.line;
        }
       
        /// <summary>
        /// Keyed by controller number and kept in ascending key order by SortedList, so enumerating
        /// it lists controllers from 0 upward. The field is public and mutable, and adding a key
        /// that already exists throws.
        /// </summary>
        public SortedList<int, MidiControlType> control_list = new SortedList<int, MidiControlType>();

        /// <summary>
        /// Created by the static initializer, so the table is filled once, before the first use of
        /// Get or GetControlType. An exception in the constructor, such as a duplicate key,
        /// surfaces as a type initialization failure on every later access.
        /// </summary>
        static MidiControlChangeList _instance = new MidiControlChangeList();
        /// <summary>
        /// Adds 72 entries. Numbers such as 3, 9, 14, 15, 20 to 31, 35, 41, 46, 47, 52 to 63, 85 to
        /// 90 and 102 to 119 are not added, so lookups for them use the line default.
        /// </summary>
        private MidiControlChangeList()
        {

            // Controllers 0 to 19 are the MSB entries, and each has an LSB partner 32 higher, so 7
            // pairs with 39 and 10 with 42.
            control_list.Add(0, new MidiControlType("Bank Select (MSB)", "音色库选择(MSB)", 0, MidiControlType.NumberType.line));
            control_list.Add(1, new MidiControlType("Modulation Wheel (MSB)", "颤音深度(MSB)", 1, MidiControlType.NumberType.line));
            control_list.Add(2, new MidiControlType("Breath Controller (MSB) ", "呼吸（吹管）控制器(MSB)", 2, MidiControlType.NumberType.line));
           
            control_list.Add(4, new MidiControlType("Foot Controller (MSB)", "踏板控制器(MSB)", 4, MidiControlType.NumberType.line));
            control_list.Add(5, new MidiControlType("Portamento Time (MSB)", "连滑音速度(MSB)", 5, MidiControlType.NumberType.line));
            control_list.Add(6, new MidiControlType("Data Entry (MSB)", "高位元组数据输入（Data Entry MSB） ", 6, MidiControlType.NumberType.line));
            control_list.Add(7, new MidiControlType("Channel Volume (MSB)", "主音量(MSB)", 7, MidiControlType.NumberType.line));
            control_list.Add(8, new MidiControlType("Balance (MSB) ", "平衡控制(MSB)", 8, MidiControlType.NumberType.line));
            control_list.Add(10, new MidiControlType("Pan (MSB)", "声像调整(MSB)", 10, MidiControlType.NumberType.line));
            control_list.Add(11, new MidiControlType("Expression (MSB)", "情绪控制器(MSB)", 11, MidiControlType.NumberType.line));
            control_list.Add(12, new MidiControlType("Effect Control 1 (MSB)", "效果控制 #1(MSB)", 12, MidiControlType.NumberType.line));
            control_list.Add(13, new MidiControlType("Effect Control 2 (MSB) ", "效果控制 #2(MSB)", 13, MidiControlType.NumberType.line));
            control_list.Add(16, new MidiControlType("General Purpose Controller 1 (MSB)", "一般控制器 #1(MSB)", 16, MidiControlType.NumberType.line));
            control_list.Add(17, new MidiControlType("General Purpose Controller 2 (MSB)", "一般控制器 #2(MSB)", 17, MidiControlType.NumberType.line));
            control_list.Add(18, new MidiControlType("General Purpose Controller 3 (MSB)", "一般控制器 #3(MSB)", 18, MidiControlType.NumberType.line));
            control_list.Add(19, new MidiControlType("General Purpose Controller 4 (MSB) ", "一般控制器 #4(MSB)", 19, MidiControlType.NumberType.line));

            // LSB partners of the entries above, each at its MSB number plus 32; for example, 0
            // maps to 32 and 19 maps to 51.
            control_list.Add(32, new MidiControlType("Bank Select (LSB)", "插口选择(LSB)", 32, MidiControlType.NumberType.line));
            control_list.Add(33, new MidiControlType("Modulation Wheel (LSB)", "颤音速度(LSB)", 33, MidiControlType.NumberType.line));
            control_list.Add(34, new MidiControlType("Breath Controller (LSB) ", "呼吸（吹管）控制器(LSB)", 34, MidiControlType.NumberType.line));
           
            control_list.Add(36, new MidiControlType("Foot Controller (LSB)", "踏板控制器(LSB) ", 36, MidiControlType.NumberType.line));
            control_list.Add(37, new MidiControlType("Portamento Time (LSB)", "连滑音速度(LSB) ", 37, MidiControlType.NumberType.line));
            control_list.Add(38, new MidiControlType("Data Entry (LSB) Channel", "低位元组数据输入（Data Entry LSB） ", 38, MidiControlType.NumberType.line));
            control_list.Add(39, new MidiControlType("Channel Volume (LSB)", "主音量(LSB)", 39, MidiControlType.NumberType.line));
            control_list.Add(40, new MidiControlType("Balance (LSB) ", "平衡控制(LSB)", 40, MidiControlType.NumberType.line));
            control_list.Add(42, new MidiControlType("Pan (LSB)", "声像调整(LSB)", 42, MidiControlType.NumberType.line));
            control_list.Add(43, new MidiControlType("Expression (LSB)", "情绪控制器(LSB)", 43, MidiControlType.NumberType.line));
            control_list.Add(44, new MidiControlType("Effect Control 1 (LSB)", "效果FX控制 #1(LSB)", 44, MidiControlType.NumberType.line));
            control_list.Add(45, new MidiControlType("Effect Control 2 (LSB) ", "效果FX控制 #2(LSB)", 45, MidiControlType.NumberType.line));

            control_list.Add(48, new MidiControlType("General Purpose Controller 1 (LSB)", "一般控制器 #1(LSB)", 48, MidiControlType.NumberType.line));
            control_list.Add(49, new MidiControlType("General Purpose Controller 2 (LSB)", "一般控制器 #2(LSB)", 49, MidiControlType.NumberType.line));
            control_list.Add(50, new MidiControlType("General Purpose Controller 3 (LSB)", "一般控制器 #3(LSB)", 50, MidiControlType.NumberType.line));
            control_list.Add(51, new MidiControlType("General Purpose Controller 4 (LSB) ", "一般控制器 #4(LSB)", 51, MidiControlType.NumberType.line));

            // First of the OnOff entries. Only 64 to 67 in this group are OnOff, while 68 and 69
            // stay line.
            control_list.Add(64, new MidiControlType("Sustain Pedal", "延音踏板", 64, MidiControlType.NumberType.OnOff));
            control_list.Add(65, new MidiControlType("Portamento On/Off", "滑音（在音头前加入上或下滑音做装饰音）", 65, MidiControlType.NumberType.OnOff));
            control_list.Add(66, new MidiControlType("Sostenuto", "持续音 ", 66, MidiControlType.NumberType.OnOff));
            control_list.Add(67, new MidiControlType("Soft Pedal", "弱音踏板 ", 67, MidiControlType.NumberType.OnOff));
            control_list.Add(68, new MidiControlType("Legato Footswitch", "连滑音踏板控制器 ", 68, MidiControlType.NumberType.line));
            control_list.Add(69, new MidiControlType("Hold 2", "保持音踏板2 ", 69, MidiControlType.NumberType.line));

            // 70 to 84 and 91 to 101 are all line entries, with no partner 32 higher in the table.
            control_list.Add(70, new MidiControlType("Sound Controller 1", "变调 ", 70, MidiControlType.NumberType.line));
            control_list.Add(71, new MidiControlType("Sound Controller 2", "音色 ", 71, MidiControlType.NumberType.line));
            control_list.Add(72, new MidiControlType("Sound Controller 3", "放音时值 ", 72, MidiControlType.NumberType.line));
            control_list.Add(73, new MidiControlType("Sound Controller 4", "起音时值 ", 73, MidiControlType.NumberType.line));
            control_list.Add(74, new MidiControlType("Sound Controller 5", "亮音 ", 74, MidiControlType.NumberType.line));
            control_list.Add(75, new MidiControlType("Sound Controller 6", "声音控制 #1 ", 75, MidiControlType.NumberType.line));
            control_list.Add(76, new MidiControlType("Sound Controller 7", "声音控制 #2", 76, MidiControlType.NumberType.line));
            control_list.Add(77, new MidiControlType("Sound Controller 8", "声音控制 #3 ", 77, MidiControlType.NumberType.line));
            control_list.Add(78, new MidiControlType("Sound Controller 9", "声音控制 #4 ", 78, MidiControlType.NumberType.line));
            control_list.Add(79, new MidiControlType("Sound Controller 10 (GM2 default: Undefined)", "声音控制 #5 ", 79, MidiControlType.NumberType.line));

            control_list.Add(80, new MidiControlType("General Purpose Controller 5", "一般控制器 #5", 80, MidiControlType.NumberType.line));
            control_list.Add(81, new MidiControlType("General Purpose Controller 6", "一般控制器 #6", 81, MidiControlType.NumberType.line));
            control_list.Add(82, new MidiControlType("General Purpose Controller 7", "一般控制器 #7", 82, MidiControlType.NumberType.line));
            control_list.Add(83, new MidiControlType("General Purpose Controller 8", "一般控制器 #8", 83, MidiControlType.NumberType.line));
            control_list.Add(84, new MidiControlType("Portamento Control ", "连滑音控制 ", 84, MidiControlType.NumberType.line));

            control_list.Add(91, new MidiControlType("Effects 1 Depth (default: Reverb Send)", "混响效果深度 ", 91, MidiControlType.NumberType.line));
            control_list.Add(92, new MidiControlType("Effects 2 Depth (default: Tremolo Depth)", "（未定义的效果深度） ", 92, MidiControlType.NumberType.line));
            control_list.Add(93, new MidiControlType("Effects 3 Depth (default: Chorus Send)", "合唱效果深度 ", 93, MidiControlType.NumberType.line));
            control_list.Add(94, new MidiControlType("Effects 4 Depth (default: Celeste [Detune] Depth)", "（未定义的效果深度） ", 94, MidiControlType.NumberType.line));
            control_list.Add(95, new MidiControlType("Effects 5 Depth (default: Phaser Depth)", "移调器深度 ", 95, MidiControlType.NumberType.line));
            control_list.Add(96, new MidiControlType("Data Increment", "数据累增 ", 96, MidiControlType.NumberType.line));
            control_list.Add(97, new MidiControlType("Data Decrement", "数据递减 ", 97, MidiControlType.NumberType.line));
            control_list.Add(98, new MidiControlType("Non-Registered Parameter Number (LSB)", "未登记的低元组数值（NRPN LSB） ", 98, MidiControlType.NumberType.line));
            control_list.Add(99, new MidiControlType("Non-Registered Parameter Number(MSB)", "未登记的高元组数值（NRPN MSB） ", 99, MidiControlType.NumberType.line));
            control_list.Add(100, new MidiControlType("Registered Parameter Number (LSB)", "已登记的低元组数值（RPN LSB） ", 100, MidiControlType.NumberType.line));
            control_list.Add(101, new MidiControlType("Registered Parameter Number(MSB) ", "已登记的高元组数值（RPN MSB） ", 101, MidiControlType.NumberType.line));

            // 120 to 127 form the last block and are all OnOff. 127 is the highest key, so any
            // byte above it misses the lookup.
            control_list.Add(120, new MidiControlType("All Sound Off", "关闭所有声音 ", 120, MidiControlType.NumberType.OnOff));
            control_list.Add(121, new MidiControlType("Reset All Controllers", "关闭所有控制器 ", 121, MidiControlType.NumberType.OnOff));
            control_list.Add(122, new MidiControlType("Local Control On/Off", "本地键盘开关 ", 122, MidiControlType.NumberType.OnOff));
            control_list.Add(123, new MidiControlType("All Notes Off", "关闭所有音符 ", 123, MidiControlType.NumberType.OnOff));
            control_list.Add(124, new MidiControlType("Omni Mode Off", "Omni模式关闭 ", 124, MidiControlType.NumberType.OnOff));
            control_list.Add(125, new MidiControlType("Omni Mode On", "Omni模式开启 ", 125, MidiControlType.NumberType.OnOff));
            control_list.Add(126, new MidiControlType("Poly Mode Off", "单音模式 ", 126, MidiControlType.NumberType.OnOff));
            control_list.Add(127, new MidiControlType("Poly Mode On", "复音模式  ", 127, MidiControlType.NumberType.OnOff));

        }
    }
}
