/*
 * Process-wide catalogue of built-in voices, built once by the static initializer and reached
 * through Get. Singers holds the synthesised voices in a fixed order, and its first entry is the
 * default. MIDI_Singers holds two instrument entries, MIDI and Beat, whose ranges cover the whole
 * 0–127 note span. Lookups by Name return the shared catalogue object itself, so callers should
 * Clone it before changing it. An unknown name yields a fresh placeholder rather than null.
 */
using System.Collections.Generic;
using System.Windows;

namespace dalroren
{
    public class SingerList
    {
        /// <summary>
        /// The private setters only stop the lists from being replaced; their contents are still
        /// open to change by any caller.
        /// </summary>
        public List<SingerInfo> Singers { get; private set; } = new List<SingerInfo>();
        public List<SingerInfo> MIDI_Singers { get; private set; } = new List<SingerInfo>();

        /// <summary>
        /// Created eagerly during type initialization, and the private constructor keeps this the
        /// only instance.
        /// </summary>
        static SingerList _instance = new SingerList();
        public static SingerList Get() { return _instance; }

        /// <summary>
        /// Relies on the constructor adding at least one singer; reordering the entries below
        /// changes the default voice.
        /// </summary>
        public SingerInfo DefaultSinger { get { return Singers[0]; } }

        /// <summary>
        /// Pitches are note numbers. For example, the first voice has a full range of 40–84 and a
        /// recommended range of 53–75 inside it. Every colour here is a packed 32-bit value whose
        /// top byte is 0xff.
        /// </summary>
        SingerList()
        {
            Singers.Add(new SingerInfo
            {
                TemplateID = "875625640039038744",
                Name = "513singer",
                DisplayName = "扇宝",
                Sex = "女",
                Age = 16,
                Color = 0xfff1948e,
                UpPitch = 84,
                LowPitch = 40,
                RecommandUpPitch = 75,
                RecommandLowPitch = 53,
                image = "/dalroren;component/Resources/gsbackstage_home_head1@2x.png",
                image_url = "http://images.example/f594dec4306045fa61919c4fab1fbe38.png",
            });

            Singers.Add(new SingerInfo
            {
                TemplateID = "875626997882032379",
                Name = "514singer",
                DisplayName = "SING-林悠悠",
                Sex = "女",
                Age = 26,
                Color = 0xffed7070,
                UpPitch = 84,
                LowPitch = 40,
                RecommandUpPitch = 74,
                RecommandLowPitch = 52,
                image = "/dalroren;component/Resources/gsbackstage_hand_lin@2x.png",
                image_url = "http://images.example/f439711430849100130f078941cb94be.png",
            });

            // Several voices share the same image_url and pitch settings; only TemplateID, Name,
            // DisplayName and the local image tell them apart.
            Singers.Add(new SingerInfo
            {
                TemplateID = "875626997882032380",
                Name = "zsysinger",
                DisplayName = "SING-宗思雨",
                Sex = "女",
                Age = 26,
                Color = 0xffed7070,
                UpPitch = 84,
                LowPitch = 40,
                RecommandUpPitch = 74,
                RecommandLowPitch = 52,
                image = "/dalroren;component/Resources/gsbackstage_hand_zsy.jpg",
                image_url = "http://images.example/f439711430849100130f078941cb94be.png",
            });

            Singers.Add(new SingerInfo
            {
                TemplateID = "875626997882032381",
                Name = "ywsinger",
                DisplayName = "SING-伊万",
                Sex = "女",
                Age = 26,
                Color = 0xffed7070,
                UpPitch = 84,
                LowPitch = 40,
                RecommandUpPitch = 74,
                RecommandLowPitch = 52,
                image = "/dalroren;component/Resources/gsbackstage_hand_yw.jpg",
                image_url = "http://images.example/f439711430849100130f078941cb94be.png",
            });

            Singers.Add(new SingerInfo
            {
                TemplateID = "875626997882032382",
                Name = "xsysinger",
                DisplayName = "SING-许诗茵",
                Sex = "女",
                Age = 26,
                Color = 0xffed7070,
                UpPitch = 84,
                LowPitch = 40,
                RecommandUpPitch = 74,
                RecommandLowPitch = 52,
                image = "/dalroren;component/Resources/gsbackstage_hand_xsy.jpg",
                image_url = "http://images.example/f439711430849100130f078941cb94be.png",
            });

            Singers.Add(new SingerInfo
            {
                TemplateID = "875626997882032383",
                Name = "mjsinger",
                DisplayName = "SING-马娇",
                Sex = "女",
                Age = 26,
                Color = 0xffed7070,
                UpPitch = 84,
                LowPitch = 40,
                RecommandUpPitch = 74,
                RecommandLowPitch = 52,
                image = "/dalroren;component/Resources/gsbackstage_hand_mj.jpg",
                image_url = "http://images.example/f439711430849100130f078941cb94be.png",
            });

            // For this entry Name and DisplayName are the same string, so a lookup by either text
            // matches.
            Singers.Add(new SingerInfo
            {
                TemplateID = "875626997882032384",
                Name = "柒月",
                DisplayName = "柒月",
                Sex = "女",
                Age = 26,
                Color = 0xff83dbf1,
                UpPitch = 84,
                LowPitch = 40,
                RecommandUpPitch = 74,
                RecommandLowPitch = 52,
                image = "/dalroren;component/Resources/gsbackstage_hand_qi.jpg",
                image_url = "http://images.example/f439711430849100130f078941cb94be.png",
            });

            Singers.Add(new SingerInfo
            {
                TemplateID = "875627449373696209",
                Name = "881singer",
                DisplayName = "Rocky",
                Sex = "男",
                Age = 26,
                Color = 0xff928ae6,
                UpPitch = 84,
                LowPitch = 40,
                RecommandUpPitch = 72,
                RecommandLowPitch = 50,
                image = "/dalroren;component/Resources/男歌手@2x.png",
                image_url = "http://images.example/978f0d488e4b6c99d8dd7b921b72f369.png",
            });

            Singers.Add(new SingerInfo
            {
                TemplateID = "978559096574878675",
                Name = "ycysinger",
                DisplayName = "超越AI",
                Sex = "女",
                Age = 26,
                Color = 0xff8f67e7,
                UpPitch = 84,
                LowPitch = 40,
                RecommandUpPitch = 75,
                RecommandLowPitch = 53,
                image = "/dalroren;component/Resources/gsbackstage_hand_yang@2x.png",
                image_url = "http://images.example/5d30d25fb52aa9bd7f36d055d1b6a596.png",
            });

            // These entries set no TemplateID, so it stays null, unlike the placeholder from the
            // lookups, which sets it to an empty string.
            MIDI_Singers.Add(new SingerInfo
            {
                Name = "MIDI",
                DisplayName = "",
                Sex = "",
                Age = 0,
                Color = 0xff74ceff,
                UpPitch = 127,
                LowPitch = 0,
                RecommandUpPitch = 127,
                RecommandLowPitch = 0,
                image = "",
                image_url = "",
            });

            MIDI_Singers.Add(new SingerInfo
            {
                Name = "Beat",
                DisplayName = "",
                Sex = "",
                Age = 0,
                Color = 0xff8074ff,
                UpPitch = 127,
                LowPitch = 0,
                RecommandUpPitch = 127,
                RecommandLowPitch = 0,
                image = "",
                image_url = "",
            });
        }

        /// <summary>
        /// Exact, case-sensitive match on Name, not DisplayName, and the first match wins. A miss
        /// never returns null, so a caller must inspect the result, for example its empty
        /// TemplateID, to detect an unknown name.
        /// </summary>
        public SingerInfo GetSinger(string name)
        {
            foreach (SingerInfo singer in Singers)
            {
                if (name == singer.Name)
                {
                    return singer;
                }
            }

            // The placeholder is a new object on every call, with a full 0–127 range, a fixed
            // colour, a recommended range left at 0–0, and null Name and DisplayName.
            return new SingerInfo()
            {
                TemplateID = "",
                Color = 0xff744548,
                UpPitch = 127,
                LowPitch = 0
            };
        }
        /// <summary>
        /// Same search and the same fallback as GetSinger, but over MIDI_Singers; for example,
        /// "Beat" returns the second entry.
        /// </summary>
        public SingerInfo GetMidiSinger(string name)
        {
            foreach (SingerInfo singer in MIDI_Singers)
            {
                if (name == singer.Name)
                {
                    return singer;
                }
            }
            return new SingerInfo()
            {
                TemplateID = "",
                Color = 0xff744548,
                UpPitch = 127,
                LowPitch = 0
            };
        }
    }
}
