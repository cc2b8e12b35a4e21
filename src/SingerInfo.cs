/*
 * Plain data record for one voice: its template and user identity, display data, colour, image
 * sources and two pitch ranges, the full range and a recommended range inside it. Clone copies
 * every property into a new instance so a caller can change the copy without touching a shared
 * catalogue entry.
 */
using System;
using dalroren.Base;

namespace dalroren
{
    /// <summary>
    /// 歌手信息
    /// </summary>
    public class SingerInfo
    {
        /// <summary>
        /// 模板ID
        /// </summary>
        public string TemplateID { get; set; }

        /// <summary>
        /// 歌手名称
        /// </summary>
        public string Name { get; set; }

        /// <summary>
        /// 显示名称
        /// </summary>
        public string DisplayName { get; set; }

        /// <summary>
        /// 性别
        /// </summary>
        public string Sex { get; set; }

        /// <summary>
        /// 年龄
        /// </summary>
        public int Age { get; set; }

        /// <summary>
        /// 颜色
        /// </summary>
        public UInt32 Color { get; set; }

        /// <summary>
        /// 音域设置
        /// 上限
        /// </summary>
        public int UpPitch { get; set; }

        /// <summary>
        /// 音域设置
        /// 下限
        /// </summary>
        public int LowPitch { get; set; }

        /// <summary>
        /// 推荐音域设置
        /// 上限
        /// </summary>
        public int RecommandUpPitch { get; set; }

        /// <summary>
        /// 推荐音域设置
        /// 下限
        /// </summary>
        public int RecommandLowPitch { get; set; }

        /// <summary>
        /// In the built-in catalogue this holds a pack path to an embedded resource, while
        /// image_url holds a web address; the MIDI entries leave both empty.
        /// </summary>
        public string image { get; set; }

        public string image_url { get; set; }

        public string full_avatar { get; set; }

        public string synthetize_file { get; set; }

        public string UserID { get; set; }

        /// <summary>
        /// All properties are strings or values, so the copy shares no mutable state with the
        /// source. A property added to the class must also be added here, or clones will silently
        /// lose it.
        /// </summary>
        public SingerInfo Clone()
        {
            return new SingerInfo
            {
                TemplateID = TemplateID,
                Name = Name,
                DisplayName = DisplayName,
                Sex = Sex,
                Age = Age,
                Color = Color,
                UpPitch = UpPitch,
                LowPitch = LowPitch,
                RecommandLowPitch = RecommandLowPitch,
                RecommandUpPitch = RecommandUpPitch,
                image = image,
                image_url = image_url,
                full_avatar = full_avatar,
                synthetize_file = synthetize_file,
                UserID = UserID
            };
        }
    }
}
