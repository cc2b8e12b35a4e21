/*
 * Converts a project's command data to and from the JSON project file, and builds other JSON
 * payloads from singer tracks. LoadAll reads the top-level object and hands each section to a Load
 * helper. SaveAll walks the same sections in the same key order through matching Save extension
 * methods, so each Load and Save pair must agree on property names. The static file_version is set
 * by LoadAll before any track is read, and it changes how beat item pitches are read. Other
 * methods export a singer track's notes with times in milliseconds taken from the tempo map, read
 * such exports back into beat items, assemble publish data with lyrics, and reload per-track pitch
 * curves keyed every 10 ms.
 */
using System;
using System.Collections.Generic;
using System.Windows;  // 持有VolumeMap的 Point2D
using System.IO;
using System.Text;
using System.Linq;

using NLog;
using Melanchall.DryWetMidi.Core;
using Melanchall.DryWetMidi.Interaction;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

using dalroren.utility;
using static dalroren.components.Piano;
using dalroren.MidiControl;
using System.Text.RegularExpressions;
using dalroren.pinyin;
using dalroren.glob;



namespace dalroren
{
    /// <summary>
    /// Static extension methods, grouped as a Load method that takes a JToken and a Save method
    /// that takes a JsonWriter for each model type. The Save methods write into whatever object or
    /// array the caller has opened, so the caller must write the property name first and keep the
    /// writer's nesting balanced.
    /// </summary>
    public static class CommandDataSerialize
    {
        private static readonly NLog.Logger Logger = NLog.LogManager.GetCurrentClassLogger();

        /// <summary>
        /// Written as "dalrorenVersion" by SaveAll. LoadBeatItem treats any loaded version below 2
        /// as the older pitch numbering.
        /// </summary>
        private const int CommandDataFileVersion = 2;

        /// <summary>
        /// Version of the file most recently opened by LoadAll. It keeps its value between calls,
        /// so calling LoadBeatItem or a track loader directly uses whatever the last load set.
        /// Before any load it is 0, which selects the older pitch numbering.
        /// </summary>
        private static int file_version = 0;

        /// <summary>
        /// Returns the largest numeric TrackID across all tracks. It returns 0 for null data, for
        /// no tracks, or when no ID parses to a positive integer. For example, IDs "3", "7" and
        /// "abc" give 7.
        /// </summary>
        public static int GetMaxTrackID(this CommandData data)
        {
            int max_track_id = 0;

            if(data == null)
            {
                return max_track_id;
            }

            foreach ( BaseTrackInfo track in data.AllTracks)
            {
                int temp_track_id = 0;
                // IDs that are not integers are skipped rather than failing the whole scan.
                bool is_track_id = int.TryParse(track.TrackID, out temp_track_id);
                if(is_track_id && temp_track_id > max_track_id)
                {
                    max_track_id = temp_track_id;
                }
            }

            return max_track_id;
        }

        /// <summary>
        /// Scans beat items in both singer and MIDI tracks for the highest ID. Because the running
        /// maximum starts at 0, the result is 0 for null data, for empty tracks, or when every ID
        /// is zero or negative.
        /// </summary>
        public static int GetMaxBeatItemID(this CommandData data)
        {
            int max_id = 0;

            if (data == null)
            {
                return max_id;
            }

            foreach (SingerTrack track in data.SingerTracks)
            {
                foreach(BeatItem item in track.Items)
                {
                    if(item.ID > max_id)
                    {
                        max_id = item.ID;
                    }
                }
            }
            foreach (MIDITrack track in data.MIDITracks)
            {
                foreach (BeatItem item in track.Items)
                {
                    if (item.ID > max_id)
                    {
                        max_id = item.ID;
                    }
                }
            }

            return max_id;
        }


        /// <summary>
        /// Opens the project file and rebuilds a CommandData. It returns null for an empty path, a
        /// root that is not an object, a missing "dalrorenVersion", a missing "Tracks" array, or a
        /// missing or incomplete "TempoMap". Any other exception is logged and also gives null. The
        /// passed ProjectSetting is filled in place before the tracks are read, so it can already
        /// be changed when the method later returns null.
        /// </summary>
        public static CommandData LoadAll( string file_path, ProjectSetting project_setting)
        {
            if (string.IsNullOrEmpty(file_path) == true) return null;


            try
            {
                using ( var fs = new FileStream(file_path, FileMode.Open, FileAccess.Read))
                {
                    using(var sr = new StreamReader(fs, Encoding.UTF8))
                    {
                        JsonReader reader = new JsonTextReader(sr);
                        if(reader == null)
                        {
                            return null;
                        }
                        JObject project = JToken.Load(reader) as JObject;
                        if(project == null)
                        {
                            return null;
                        }

                        // The version field is required, because beat item loading depends on it.
                        if(project["dalrorenVersion"] == null)
                        {
                            return null;
                        }

                        // This must be stored before any track is loaded, because LoadBeatItem
                        // reads file_version while each beat item is parsed.
                        file_version = (int)project["dalrorenVersion"];

                        //加载项目工程数据
                        LoadSettings(project["ProjectSetting"], project_setting);

                        AccompanimentList Accompaniments = new AccompanimentList();

                        // Accompaniments are optional. A missing or non-array value simply leaves
                        // the list empty.
                        JArray jarry_Accompaniment = project["Accompaniments"] as JArray;
                        if(jarry_Accompaniment != null)
                        {
                            for(int i = 0; i < jarry_Accompaniment.Count; i++)
                            {
                                string item = jarry_Accompaniment[i].ToString();

                                // Each accompaniment is loaded on its own. A failure is logged and
                                // shown in a message box, and that entry is dropped while the rest
                                // of the project still loads. Entries that come back null are
                                // skipped silently.
                                try
                                {
                                    AccompanimentInfo info = LoadAccompanimentInfo(jarry_Accompaniment[i]);
                                    if(info != null)
                                    {
                                        Accompaniments.Add(info);
                                    }
                                }
                                catch(Exception ex)
                                {
                                    Logger.Error(ex);

                                    MessageBox.Show(ex.Message, "加载伴奏出错!");
                                }
                            }
                        }

                        // The "Tracks" key holds the singer tracks and is required. Unlike
                        // accompaniments and MIDI tracks, its absence rejects the whole file.
                        JArray jarry_tracks = project["Tracks"] as JArray;
                        if(jarry_tracks == null)
                        {
                            return null;
                        }
                        SingerTrackList tracks = new SingerTrackList();
                        for(int i = 0; i < jarry_tracks.Count; i++)
                        {
                            SingerTrack track = LoadSingerTrackInfo(jarry_tracks[i]);
                            if(track != null)
                            {
                                tracks.Add(track);
                            }
                        }

                        MIDITrackList midi_tracks = new MIDITrackList();
                        // MIDI tracks are optional, so a file without "MIDITracks" loads with an
                        // empty MIDI list. Tracks that fail their own checks are skipped.
                        JArray jarry_midi_tracks = project["MIDITracks"] as JArray;
                        if (jarry_midi_tracks != null)
                        {
                            for (int i = 0; i < jarry_midi_tracks.Count; i++)
                            {
                                MIDITrack track = LoadMIDITrackInfo(jarry_midi_tracks[i]);
                                if (track != null)
                                {
                                    midi_tracks.Add(track);
                                }

                            }
                        }

                        // A null tempo map means the "TempoMap" key, its "Tempos" array or its
                        // "TimeSignature" array was missing, and the project is rejected.
                        TempoMap tempo_map = LoadTempoMap(project["TempoMap"]);
                        if (tempo_map == null)
                        {
                            return null;
                        }

                        return new CommandData(tracks, tempo_map, Accompaniments, midi_tracks);
                    }
                }

            } catch(Exception ex)
            {
                // Covers I/O errors, malformed JSON and conversion failures from any loader that
                // does not catch its own errors.
                Logger.Error(ex);

                return null;
            }
            
        }

        /// <summary>
        /// Builds SingerInfo from a JSON object, or returns null when the token is null. Missing
        /// numeric fields become 0, and missing string fields stay null. Color falls back to a
        /// fixed default value when absent.
        /// </summary>
        public static SingerInfo LoadSingerInfo(JToken value)
        {
            if(value == null)
            {
                return null;
            }


            SingerInfo info = new SingerInfo()
            {
                TemplateID = value.Value<string>("TemplateID"),
                Name = value.Value<string>("Name"),
                DisplayName = value.Value<string>("DisplayName"),
                Sex = value.Value<string>("Sex"),
                Age = value.Value<int?>("Age").GetValueOrDefault(),
                Color = value.Value<uint?>("Color").GetValueOrDefault(unchecked((uint)-9157304)),
                UpPitch = value.Value<int?>("UpPitch").GetValueOrDefault(),
                LowPitch = value.Value<int?>("LowPitch").GetValueOrDefault(),
                RecommandUpPitch = value.Value<int?>("RecommandUpPitch").GetValueOrDefault(),
                RecommandLowPitch = value.Value<int?>("RecommandLowPitch").GetValueOrDefault(),
                image = value.Value<string>("image"),
                image_url = value.Value<string>("image_url"),
                full_avatar = value.Value<string>("full_avatar"),
                synthetize_file = value.Value<string>("synthetize_file"),
                UserID = value.Value<string>("UserID"),
            };

            return info;
        }

        /// <summary>
        /// Writes every SingerInfo field under the same names that LoadSingerInfo reads. Null
        /// strings are written as JSON null, which load back as null.
        /// </summary>
        public static void Save(this SingerInfo singer_info, JsonWriter writer)
        {
            writer.WriteStartObject();

            writer.WritePropertyName("TemplateID");
            writer.WriteValue(singer_info.TemplateID);

            writer.WritePropertyName("Name");
            writer.WriteValue(singer_info.Name);

            writer.WritePropertyName("DisplayName");
            writer.WriteValue(singer_info.DisplayName);

            writer.WritePropertyName("Sex");
            writer.WriteValue(singer_info.Sex);

            writer.WritePropertyName("Age");
            writer.WriteValue(singer_info.Age);

            writer.WritePropertyName("Color");
            writer.WriteValue(singer_info.Color);

            writer.WritePropertyName("UpPitch");
            writer.WriteValue(singer_info.UpPitch);

            writer.WritePropertyName("LowPitch");
            writer.WriteValue(singer_info.LowPitch);

            writer.WritePropertyName("RecommandUpPitch");
            writer.WriteValue(singer_info.RecommandUpPitch);

            writer.WritePropertyName("RecommandLowPitch");
            writer.WriteValue(singer_info.RecommandLowPitch);

            writer.WritePropertyName("image");
            writer.WriteValue(singer_info.image);

            writer.WritePropertyName("image_url");
            writer.WriteValue(singer_info.image_url);

            writer.WritePropertyName("full_avatar");
            writer.WriteValue(singer_info.full_avatar);

            writer.WritePropertyName("synthetize_file");
            writer.WriteValue(singer_info.synthetize_file);

            writer.WritePropertyName("UserID");
            writer.WriteValue(singer_info.UserID);
            

            writer.WriteEndObject();
        }

        /// <summary>
        /// A missing token yields the default KeyboardSettings. Otherwise KeyMode defaults to 1 and
        /// KeyType defaults to 0 when absent. Both are stored as integers and cast to their enums.
        /// </summary>
        public static KeyboardSettings LoadKeyboardSettings(JToken value)
        {
            if(value == null)
            {
                return new KeyboardSettings();
            }

            int KeyMode = value.Value<int?>("KeyMode").GetValueOrDefault(1);
            KeyTypeMode KeyType = (KeyTypeMode)value.Value<int?>("KeyType").GetValueOrDefault();
            return new KeyboardSettings((BaseKeyMode)KeyMode, KeyType);
        }

        /// <summary>
        /// Writes the two keyboard fields under the names that LoadKeyboardSettings reads back.
        /// </summary>
        public static void Save(this KeyboardSettings keyboard, JsonWriter writer)
        {
            writer.WriteStartObject();

            writer.WritePropertyName("KeyMode");
            writer.WriteValue(keyboard.KeyMode);

            writer.WritePropertyName("KeyType");
            writer.WriteValue(keyboard.KeyType);


            writer.WriteEndObject();
        }

        /// <summary>
        /// A missing volume object loads as StereoVolume.Max instead of a zeroed struct.
        /// </summary>
        public static Player.StereoVolume LoadStereoVolume(JToken value)
        {
            if(value == null)
            {
                return Player.StereoVolume.Max;
            }
            Player.StereoVolume ret = new Player.StereoVolume()
            {
                Volume = value.Value<float>("Volume"),
                LeftVolume = value.Value<float>("LeftVolume"),
                RightVolume = value.Value<float>("RightVolume"),
                Mute = value.Value<bool>("Mute")
            };
            return ret;
        }

        /// <summary>
        /// Writes the four volume fields under the names that LoadStereoVolume reads.
        /// </summary>
        public static void Save(this Player.StereoVolume volume, JsonWriter writer)
        {
            writer.WriteStartObject();

            writer.WritePropertyName("Volume");
            writer.WriteValue(volume.Volume);

            writer.WritePropertyName("LeftVolume");
            writer.WriteValue(volume.LeftVolume);

            writer.WritePropertyName("RightVolume");
            writer.WriteValue(volume.RightVolume);

            writer.WritePropertyName("Mute");
            writer.WriteValue(volume.Mute);

            writer.WriteEndObject();
        }

        /// <summary>
        /// Returns null for a missing token, an empty ID, an empty Path, or an accompaniment that
        /// fails IsValidate. LoadAll drops such entries. SortIndex defaults to 0 when absent.
        /// </summary>
        public static AccompanimentInfo LoadAccompanimentInfo(JToken value)
        {
            if(value == null)
            {
                return null;
            }

            string ID = value.Value<string>("ID");
            if(string.IsNullOrEmpty(ID) == true)
            {
                return null;
            }

            string Path = value.Value<string>("Path");
            if(string.IsNullOrEmpty(Path) == true)
            {
                return null;
            }

            int SortIndex = value.Value<int?>("SortIndex").GetValueOrDefault();

            // Offset is stored as raw TimeSpan ticks, matching Save's Offset.Ticks, so the value
            // round-trips exactly.
            TimeSpan Offset = TimeSpan.FromTicks(value.Value<long>("Offset"));

            AccompanimentInfo track = new AccompanimentInfo(ID, Path, Offset);

            Player.StereoVolume MasterVolume = LoadStereoVolume( value.Value<JToken>("MasterVolume"));
            track.SetSortIndex(SortIndex);
            track.MasterVolume = MasterVolume;
            track.EQProgram = value.Value<string>("EQProgram");

            // Validation runs only after sort index, volume and EQ are applied, so it sees the
            // fully populated object.
            if (track.IsValidate() == false)
            {
                return null;
            }
            return track;
        }

        /// <summary>
        /// Writes an accompaniment using "ID" for TrackID, plus the other fields that
        /// LoadAccompanimentInfo reads back.
        /// </summary>
        public static void Save(this AccompanimentInfo info, JsonWriter writer)
        {
            writer.WriteStartObject();

            // A null info still produces an empty object, which keeps the surrounding array well
            // formed. On load that entry has no ID and is dropped.
            if (info != null)
            {
                writer.WritePropertyName("ID");
                writer.WriteValue(info.TrackID);

                writer.WritePropertyName("Path");
                writer.WriteValue(info.Path);

                writer.WritePropertyName("Offset");
                writer.WriteValue(info.Offset.Ticks);

                writer.WritePropertyName("MasterVolume");
                Save(info.MasterVolume, writer);

                writer.WritePropertyName("EQProgram");
                writer.WriteValue(info.EQProgram);

                writer.WritePropertyName("SortIndex");
                writer.WriteValue(info.SortIndex);
            }

            writer.WriteEndObject();
        }

        /// <summary>
        /// Reads one note. Pitch is stored under "Track". Style is read as an integer and cast to
        /// the enum. Velocity falls back to 127 when absent.
        /// </summary>
        public static BeatItem? LoadBeatItem(JToken value)
        {
            if(value == null)
            {
                return null;
            }
            BeatItem beat_item;
            beat_item = new BeatItem();
            beat_item.ID = value.Value<int>("ID");
            beat_item.Lyric = value.Value<string>("Lyric");
            beat_item.Pinyin = value.Value<string>("Pinyin");
            beat_item.StartTick = value.Value<int>("StartTick");
            beat_item.Duration = value.Value<int>("Duration");
            beat_item.Track = value.Value<int>("Track");
            // Files older than version 2 store pitch 24 lower. For example, a stored Track of 36
            // in a version 1 file becomes 60 after loading, while a version 2 file keeps 36.
            if( file_version < 2)           // 2019.09 yet version 2
            {
                beat_item.Track += 24;
            }
            beat_item.PreTime = value.Value<double>("PreTime");
            beat_item.PostTime = value.Value<double>("PostTime");
            beat_item.Style = (BeatItem.style)value.Value<int>("Style");
            beat_item.Velocity = value.Value<byte?>("Velocity").GetValueOrDefault(127);


            return beat_item;
        }

        /// <summary>
        /// Writes a note in the layout that LoadBeatItem expects. Because saved files carry version
        /// 2, the Track value is written unshifted and is not shifted again on reload.
        /// </summary>
        public static void Save(this BeatItem item, JsonWriter writer)
        {
            writer.WriteStartObject();


            writer.WritePropertyName("ID");
            writer.WriteValue(item.ID);

            writer.WritePropertyName("Lyric");
            // A null lyric or pinyin is saved as an empty string, so reloaded items never carry
            // null text from this file.
            writer.WriteValue(item.Lyric != null ? item.Lyric : "");

            writer.WritePropertyName("Pinyin");
            writer.WriteValue(item.Pinyin != null ? item.Pinyin : "");

            writer.WritePropertyName("StartTick");
            writer.WriteValue(item.StartTick);

            writer.WritePropertyName("Duration");
            writer.WriteValue(item.Duration);

            writer.WritePropertyName("Track");
            writer.WriteValue(item.Track);

            writer.WritePropertyName("PreTime");
            writer.WriteValue(item.PreTime);

            writer.WritePropertyName("PostTime");
            writer.WriteValue(item.PostTime);

            writer.WritePropertyName("Style");
            writer.WriteValue(item.Style);


            writer.WritePropertyName("Velocity");
            writer.WriteValue(item.Velocity);

            writer.WriteEndObject();
        }
        
        /// <summary>
        /// Rebuilds the pitch edit curves. Each array of {X, Y} objects becomes a SortedList keyed
        /// by X, so points come back ordered by X whatever their order in the file. A missing token
        /// or array leaves that list null.
        /// </summary>
        public static TonePonits LoadTonePonits( JToken tone_value)
        {
            SortedList<double, double> Views = null;
            SortedList<double, double> Points = null;
            SortedList<double, double> ModifyRanges = null;

            if(tone_value != null)
            {
                JArray jarry_modifys = tone_value["Modifys"] as JArray;
                if(jarry_modifys != null)
                {

                    Views = new SortedList<double, double>();
                    for (int i = 0; i < jarry_modifys.Count; i++)
                    {
                        JToken item = jarry_modifys[i];
                        // Assigning through the indexer means a repeated X keeps the last Y read
                        // instead of throwing.
                        Views[item.Value<double>("X")] = item.Value<double>("Y");
                    }
                }

                JArray jarry_modify_ranges = tone_value["ModifyRanges"] as JArray;
                if (jarry_modify_ranges != null)
                {
                    ModifyRanges = new SortedList<double, double>();
                    for (int i = 0; i < jarry_modify_ranges.Count; i++)
                    {
                        JToken item = jarry_modify_ranges[i];
                        ModifyRanges[item.Value<double>("X")] = item.Value<double>("Y");
                    }
                }
            }

            // The "Modifys" array is passed as the first list, which Save reads back from the
            // Modifys property.
            return new TonePonits( Views, Points, ModifyRanges);
        }

        /// <summary>
        /// Writes the Modifys and ModifyRanges curves as arrays of {X, Y}. A null instance gives an
        /// empty object, and an empty or null list is omitted entirely. LoadTonePonits therefore
        /// gets null for either list in those cases.
        /// </summary>
        public static void Save(this TonePonits tone_ponits, JsonWriter writer)
        {
            writer.WriteStartObject();
            if (tone_ponits == null)
            {
                writer.WriteEndObject();
                return;
            }
        
            // Only non-empty curves are written, so a curve with zero points does not round-trip
            // as an empty list.
            if(tone_ponits.Modifys != null && tone_ponits.Modifys.Count > 0)
            {
                writer.WritePropertyName("Modifys");

                writer.WriteStartArray();

                foreach (var pair in tone_ponits.Modifys)
                {
                    writer.WriteStartObject();
                    writer.WritePropertyName("X");
                    writer.WriteValue(pair.Key);

                    writer.WritePropertyName("Y");
                    writer.WriteValue(pair.Value);
                    writer.WriteEndObject();
                }

                writer.WriteEndArray();
            }

            if (tone_ponits.ModifyRanges != null && tone_ponits.ModifyRanges.Count > 0)
            {
                writer.WritePropertyName("ModifyRanges");

                writer.WriteStartArray();

                foreach (var pair in tone_ponits.ModifyRanges)
                {
                    writer.WriteStartObject();
                    writer.WritePropertyName("X");
                    writer.WriteValue(pair.Key);

                    writer.WritePropertyName("Y");
                    writer.WriteValue(pair.Value);
                    writer.WriteEndObject();
                }

                writer.WriteEndArray();
            }

            writer.WriteEndObject();

        }


        /// <summary>
        /// Reads an array of {ControlNum, VolumeMap} entries into a ControlMap. A missing or
        /// non-array token gives an empty map.
        /// </summary>
        public static ControlMap LoadControlMap(JToken value)
        {
            ControlMap ret = new ControlMap();

            JArray array = value as JArray;
            if (array != null)
            {
                for (int i = 0; i < array.Count; i++)
                {
                    JToken item = array[i];
                    byte ControlNum = item.Value<byte>("ControlNum");
                    LinePointHelp.LineType line_type = LinePointHelp.LineType.line;
                    // On/off controllers are loaded as discrete points, and all other controllers
                    // as lines. This choice decides whether repeated times are dropped in
                    // LoadVolumeMap.
                    if( MidiControlChangeList.GetControlType(ControlNum) == MidiControlType.NumberType.OnOff)
                    {
                        line_type = LinePointHelp.LineType.point;
                    }
                    VolumeMap Volume = LoadVolumeMap(item["VolumeMap"], line_type);

                    ret[ControlNum] = Volume;
                }
            }

            return ret;
        }

        /// <summary>
        /// Writes one {ControlNum, VolumeMap} object per map entry inside an array. A null map
        /// still writes an empty array.
        /// </summary>
        public static void Save(this ControlMap control_map, JsonWriter writer)
        {
            writer.WriteStartArray();
            if(control_map != null)
            {
                foreach( var pair in control_map)
                {
                    writer.WriteStartObject();


                    writer.WritePropertyName("ControlNum");
                    writer.WriteValue(pair.Key);

                    writer.WritePropertyName("VolumeMap");
                    Save(pair.Value, writer);

                    writer.WriteEndObject();
                }

            }

            writer.WriteEndArray();
        }

        /// <summary>
        /// Turns an array of {Time, Volume} objects into a VolumeMap of the given line type. A
        /// missing or non-array token gives an empty map rather than null, so callers can use the
        /// result directly.
        /// </summary>
        public static VolumeMap LoadVolumeMap(JToken value, LinePointHelp.LineType type)
        {
            List<Point> VolumePoints = new List<Point>();


            JArray array = value as JArray;
            if (array != null)
            {
                for (int i = 0; i < array.Count; i++)
                {
                    JToken item = array[i];
                    double Time = item.Value<double>("Time");
                    double Volume = item.Value<double>("Volume");

                    // For point maps only the first point at a given time is kept. Times 0, 480,
                    // 480 therefore give two points as a point map and three as a line map.
                    if(type == LinePointHelp.LineType.line || VolumePoints.FindIndex(p => p.X == Time) < 0) // point 中，不能有重复的值
                    { 
                        VolumePoints.Add(new Point(Time, Volume));
                    }
                }
            }

            return new VolumeMap(VolumePoints, type);
        }

        /// <summary>
        /// Writes each point with X as "Time" and Y as "Volume". A null map still writes an empty
        /// array, so the property name written before the call always gets a value.
        /// </summary>
        public static void Save(this VolumeMap Volume, JsonWriter writer)
        {
            
            writer.WriteStartArray();
            if (Volume != null)
            {
                foreach( Point p in Volume.VolumePoints)
                {
                    writer.WriteStartObject();
                    writer.WritePropertyName("Time");
                    writer.WriteValue(p.X);

                    writer.WritePropertyName("Volume");
                    writer.WriteValue(p.Y);
                    writer.WriteEndObject();
                }
            }

            writer.WriteEndArray();
        }

        /// <summary>
        /// Returns null when the track has no AI assist block. Missing "Tonics" or "Sections"
        /// arrays stay null instead of becoming empty lists.
        /// </summary>
        public static AIAssistInfo LoadAIAssistInfo(JToken track_item)
        {
            if (track_item == null)
            {
                return null;
            }
            long Start = track_item.Value<long>("Start");
            string BaseKey = track_item.Value<string>("BaseKey");

            List<string> Tonics = null;
            List<string> Sections = null;


            // Each array element is converted to a string, so the order in the file is kept.
            JArray jarry_Tonics = track_item["Tonics"] as JArray;
            if (jarry_Tonics != null)
            {
                Tonics = new List<string>();
                for (int i = 0; i < jarry_Tonics.Count; i++)
                {
                    Tonics.Add(jarry_Tonics[i].ToObject<string>());
                }
            }
            JArray jarry_Sections = track_item["Sections"] as JArray;
            if (jarry_Sections != null)
            {
                Sections = new List<string>();
                for (int i = 0; i < jarry_Sections.Count; i++)
                {
                    Sections.Add(jarry_Sections[i].ToObject<string>());
                }
            }

            AIAssistInfo AIAssistInfo = new AIAssistInfo(Start, BaseKey, Tonics, Sections);

            return AIAssistInfo;
        }

        /// <summary>
        /// Writes nothing at all for null, so callers must check for null before writing the
        /// property name, as Save(SingerTrack) does.
        /// </summary>
        public static void Save(this AIAssistInfo info, JsonWriter writer)
        {
            if(info == null)
            {
                return;
            }

            writer.WriteStartObject();

            writer.WritePropertyName("Start");
            writer.WriteValue(info.Start);

            writer.WritePropertyName("BaseKey");
            writer.WriteValue(info.BaseKey);

            // A null list is omitted, which LoadAIAssistInfo reads back as null. An empty list is
            // written as an empty array and reads back as an empty list.
            if(info.Tonics != null)
            {
                writer.WritePropertyName("Tonics");
                writer.WriteStartArray();
                for (int i = 0; i < info.Tonics.Count; i++)
                {
                    writer.WriteValue(info.Tonics[i]);
                }
                writer.WriteEndArray();
            }

            if(info.Sections != null)
            {
                writer.WritePropertyName("Sections");
                writer.WriteStartArray();
                for (int i = 0; i < info.Sections.Count; i++)
                {
                    writer.WriteValue(info.Sections[i]);
                }
                writer.WriteEndArray();
            }
           


            writer.WriteEndObject();
        }


        /// <summary>
        /// Rebuilds a singer track. It returns null when the token or ID is missing or when
        /// "BeatItems" is not an array, and LoadAll then skips that track. Tone, volume, AI assist,
        /// keyboard and singer info are all optional, and each loader supplies its own default.
        /// </summary>
        public static SingerTrack LoadSingerTrackInfo(JToken track_item)
        {
            if (track_item == null)
            {
                return null;
            }
            string ID = track_item.Value<string>("ID");
            if (string.IsNullOrEmpty(ID) == true)
            {
                return null;
            }

            TrackType trackType = (TrackType)track_item.Value<int>("Type");

            string Name = track_item.Value<string>("Name");

            int SortIndex = track_item.Value<int?>("SortIndex").GetValueOrDefault();

            // The note array is required even when it is empty. A track saved by Save(SingerTrack)
            // always has it.
            JArray jarry_BeatItems = track_item["BeatItems"] as JArray;
            if (jarry_BeatItems == null)
            {
                return null;
            }

            List<BeatItem> BeatItems = new List<BeatItem>();

            for (int i = 0; i < jarry_BeatItems.Count; i++)
            {
                BeatItem? item = LoadBeatItem(jarry_BeatItems[i]);
                if (item != null)
                {
                    BeatItems.Add(item.Value);
                }
            }


            TonePonits Tone = LoadTonePonits(track_item["Tone"]);

            VolumeMap Volume = LoadVolumeMap(track_item["VolumeMap"], LinePointHelp.LineType.line);
            // LoadVolumeMap never returns null, so this call is safe to make even when the file
            // has no "VolumeMap".
            Volume.SetDefaultValue(1.0);

            Player.StereoVolume MasterVolume = LoadStereoVolume(track_item["MasterVolume"]);

            AIAssistInfo AIAssistInfo = LoadAIAssistInfo(track_item["AIAssistInfo"]);


            KeyboardSettings keyboard = LoadKeyboardSettings(track_item["Keyboard"]);

            SingerInfo singer_info = LoadSingerInfo(track_item["SingerInfo"]);



            // Sort index, master volume and EQ are applied after construction, because they are
            // not constructor arguments.
            SingerTrack track = new SingerTrack(Tone, BeatItems, keyboard, ID, Name, Volume, AIAssistInfo, singer_info); // AI
            track.SetSortIndex(SortIndex);
            track.MasterVolume = MasterVolume;
            track.EQProgram = track_item.Value<string>("EQProgram");

            return track;
        }

        /// <summary>
        /// Writes a singer track in the shape that LoadSingerTrackInfo reads. The BeatItems array
        /// is always present. Tone, VolumeMap, AIAssistInfo and SingerInfo are written only when
        /// set, while Keyboard, MasterVolume and EQProgram are always written.
        /// </summary>
        public static void Save(this SingerTrack track, JsonWriter writer)
        {
            writer.WriteStartObject();

            if (track != null)
            {
                writer.WritePropertyName("ID");
                writer.WriteValue(track.TrackID);

                writer.WritePropertyName("Type");
                writer.WriteValue(track.Type);

                writer.WritePropertyName("Name");
                writer.WriteValue(track.Name);

                writer.WritePropertyName("SortIndex");
                writer.WriteValue(track.SortIndex);

                List<BeatItem> items = track.Items;
                writer.WritePropertyName("BeatItems");
                writer.WriteStartArray();
                // Notes are written in their current list order. The loader keeps that order.
                for (int i = 0; i < items.Count; i++)
                {
                    BeatItem item = items[i];
                    Save(item, writer);
                }
                writer.WriteEndArray();

                if(track.Tone != null)
                {
                    writer.WritePropertyName("Tone");
                    Save(track.Tone, writer);
                }

                if (track.Volume != null)
                {
                    writer.WritePropertyName("VolumeMap");
                    Save(track.Volume, writer);
                }

                if(track.AIAssistInfo != null)
                {
                    writer.WritePropertyName("AIAssistInfo");
                    Save(track.AIAssistInfo, writer);
                }

                if (track.SingerInfo != null)
                {
                    writer.WritePropertyName("SingerInfo");
                    SingerInfo v = track.SingerInfo;
                    if(v != null)
                    {
                        Save(v, writer);
                    }
                }

                // Keyboard and MasterVolume are written unconditionally, so their Save methods
                // receive the values as they are.
                writer.WritePropertyName("Keyboard");
                Save(track.Keyboard, writer);

                writer.WritePropertyName("MasterVolume");
                Save(track.MasterVolume, writer);

                writer.WritePropertyName("EQProgram");
                writer.WriteValue(track.EQProgram);

            }


            writer.WriteEndObject();
        }

        /// <summary>
        /// Same required fields as a singer track: an ID and a "BeatItems" array, otherwise null.
        /// It additionally reads the instrument selection (Bank, Program, Channel) and the
        /// per-controller ControlMap instead of tone and volume curves.
        /// </summary>
        public static MIDITrack LoadMIDITrackInfo(JToken track_item)
        {
            if (track_item == null)
            {
                return null;
            }
            string ID = track_item.Value<string>("ID");
            if (string.IsNullOrEmpty(ID) == true)
            {
                return null;
            }

            TrackType trackType = (TrackType)track_item.Value<int>("Type");

            string Name = track_item.Value<string>("Name");

            int SortIndex = track_item.Value<int?>("SortIndex").GetValueOrDefault();

            JArray jarry_BeatItems = track_item["BeatItems"] as JArray;
            if (jarry_BeatItems == null)
            {
                return null;
            }

            List<BeatItem> BeatItems = new List<BeatItem>();

            for (int i = 0; i < jarry_BeatItems.Count; i++)
            {
                BeatItem? item = LoadBeatItem(jarry_BeatItems[i]);
                if (item != null)
                {
                    BeatItems.Add(item.Value);
                }
            }
            
            Player.StereoVolume MasterVolume = LoadStereoVolume(track_item["MasterVolume"]);

            ControlMap control_map = LoadControlMap(track_item["ControlMap"]);
            
            KeyboardSettings keyboard = LoadKeyboardSettings(track_item["Keyboard"]); //ControlMap

            // Bank is an int while Program and Channel are bytes, matching the types that
            // Save(MIDITrack) writes.
            int Bank = track_item.Value<int>("Bank");
            byte Program = track_item.Value<byte>("Program");
            byte Channel = track_item.Value<byte>("Channel");


            MIDITrack track = new MIDITrack(BeatItems, keyboard, ID, Name, Bank, Program, Channel, control_map); // ControlMap
            track.SetSortIndex(SortIndex);
            track.MasterVolume = MasterVolume;
            track.EQProgram = track_item.Value<string>("EQProgram");
            return track;
        }

        /// <summary>
        /// Writes a MIDI track with its instrument fields and notes. ControlMap is omitted when
        /// null, and LoadControlMap then returns an empty map on reload.
        /// </summary>
        public static void Save(this MIDITrack track, JsonWriter writer)
        {
            writer.WriteStartObject();

            if (track != null)
            {
                writer.WritePropertyName("ID");
                writer.WriteValue(track.TrackID);

                writer.WritePropertyName("Type");
                writer.WriteValue(track.Type);

                writer.WritePropertyName("Name");
                writer.WriteValue(track.Name);

                writer.WritePropertyName("SortIndex");
                writer.WriteValue(track.SortIndex);

                writer.WritePropertyName("Bank");
                writer.WriteValue(track.Bank);

                writer.WritePropertyName("Program");
                writer.WriteValue(track.Program);

                writer.WritePropertyName("Channel");
                writer.WriteValue(track.Channel);

                List<BeatItem> items = track.Items;
                writer.WritePropertyName("BeatItems");
                writer.WriteStartArray();
                for (int i = 0; i < items.Count; i++)
                {
                    BeatItem item = items[i];
                    Save(item, writer);
                }
                writer.WriteEndArray();

                if (track.ControlMap != null)   //ControlMap
                {
                    writer.WritePropertyName("ControlMap");
                    Save(track.ControlMap, writer);
                }

                writer.WritePropertyName("Keyboard");
                Save(track.Keyboard, writer);

                writer.WritePropertyName("MasterVolume");
                Save(track.MasterVolume, writer);

                writer.WritePropertyName("EQProgram");
                writer.WriteValue(track.EQProgram);

            }

            writer.WriteEndObject();
        }

        /// <summary>
        /// Copies the project-level settings into the caller's object and returns false only when
        /// the block is missing, leaving the object untouched. Missing fields default to null or 0,
        /// except Denominator, which defaults to 4.
        /// </summary>
        public static bool LoadSettings(JToken value, ProjectSetting project_setting)
        {
            if (value == null)
            {
                return false;
            }

            project_setting.No1KeyName = value.Value<string>("No1KeyName");
            project_setting.EQAfterMix = value.Value<string>("EQAfterMix");
            project_setting.ProjectType = (ProjectType)value.Value<int?>("ProjectType").GetValueOrDefault();
            project_setting.Denominator = value.Value<int?>("Denominator").GetValueOrDefault(4);
            project_setting.SynMode = value.Value<int?>("SynMode").GetValueOrDefault();

            return true;
        }

        /// <summary>
        /// Writes the five settings that LoadSettings reads. A null settings object produces an
        /// empty object, which reloads with every field at its default.
        /// </summary>
        public static void Save(this ProjectSetting settings, JsonWriter writer)
        {
            writer.WriteStartObject();
            if (settings != null)
            {
                writer.WritePropertyName("No1KeyName");
                writer.WriteValue(settings.No1KeyName);

                writer.WritePropertyName("EQAfterMix");
                writer.WriteValue(settings.EQAfterMix);

                writer.WritePropertyName("ProjectType");
                writer.WriteValue(settings.ProjectType);

                writer.WritePropertyName("Denominator");
                writer.WriteValue(settings.Denominator);
                

                writer.WritePropertyName("SynMode");
                writer.WriteValue(settings.SynMode);
            }

            writer.WriteEndObject();
        }

        /// <summary>
        /// Rebuilds a DryWetMidi TempoMap from a ticks-per-quarter-note division plus lists of
        /// tempo and time signature changes. It returns null if the token or either change list is
        /// missing. Individual out-of-range entries are logged and skipped rather than rejecting
        /// the map.
        /// </summary>
        public static TempoMap LoadTempoMap(JToken value)
        {
            if (value == null)
            {
                return null;
            }

            // The division comes from the file. Together with each tempo's microseconds per
            // quarter note, it decides how ticks map to real time for every later time conversion.
            short ticksPerQuarterNote = value.Value<short>("TicksPerQuarterNote");
            TempoMapManager mana = new TempoMapManager(new TicksPerQuarterNoteTimeDivision(ticksPerQuarterNote));

            JArray jarry_Tempos = value["Tempos"] as JArray;
            if(jarry_Tempos == null)
            {
                return null;
            }
            for (int i = 0; i < jarry_Tempos.Count; i++)
            {
                JToken item = jarry_Tempos[i];

                long Time = item.Value<long>("Time");
                long MicrosecondsPerQuarterNote = item.Value<long>("MicrosecondsPerQuarterNote");
                // Times must fit in an int and the tempo must be positive and below int.MaxValue.
                // A Time of -1 or a tempo of 0 is logged and ignored, and the map keeps its
                // existing tempo at that point.
                if (Time >= 0 && Time <= int.MaxValue && MicrosecondsPerQuarterNote > 0 && MicrosecondsPerQuarterNote < int.MaxValue)
                {
                    mana.SetTempo(Time, new Tempo(MicrosecondsPerQuarterNote));
                }
                else
                {
                    Logger.Error(string.Format("Tempo 值超范围了。Time:{0}, MicrosecondsPerQuarterNote:{1}", Time, MicrosecondsPerQuarterNote));
                }
            }

            // A missing time signature list rejects the whole map, even if the tempos were read.
            JArray jarry_TimeSignature = value["TimeSignature"] as JArray;
            if(jarry_TimeSignature == null)
            {
                return null;
            }
            
            for (int i = 0; i < jarry_TimeSignature.Count; i++)
            {
                JToken item = jarry_TimeSignature[i];

                long Time = item.Value<long>("Time");
                int Numerator = item.Value<int>("Numerator");
                int Denominator = item.Value<int>("Denominator");
                // Numerator and denominator must each be in 1 to 255. A 0/4 entry, for example, is
                // logged and skipped.
                if (Time >= 0 && Time <= int.MaxValue && Numerator > 0 && Numerator < 256 && Denominator > 0 && Denominator < 256)
                {
                    mana.SetTimeSignature(Time, new TimeSignature(Numerator, Denominator));
                }
                else
                {
                    Logger.Error(string.Format("TimeSignature 值超范围了。Time:{0}, Numerator:{1}, Denominator:{2}", Time, Numerator, Denominator));
                }
            }

            return mana.TempoMap;
        }

        /// <summary>
        /// Writes the tempo map as the division plus arrays of tempo and time signature changes, in
        /// the shape that LoadTempoMap reads.
        /// </summary>
        public static void Save(this TempoMap tempo_map, JsonWriter writer)
        {
            writer.WriteStartObject();
            if (tempo_map != null)
            {
               
                TicksPerQuarterNoteTimeDivision td = tempo_map.TimeDivision as TicksPerQuarterNoteTimeDivision;
                // Maps whose division is not ticks-per-quarter-note are saved with 96 ticks per
                // quarter note.
                short tmp = td != null ? td.TicksPerQuarterNote : (short)96;
                writer.WritePropertyName("TicksPerQuarterNote");
                writer.WriteValue(tmp);

                writer.WritePropertyName("Tempos");

                writer.WriteStartArray();
                // Only explicit change points are written, each with its tick time.
                IEnumerable<ValueChange<Tempo>> tempos = tempo_map.GetTempoChanges();
                foreach (ValueChange<Tempo> item in tempos)
                {
                    writer.WriteStartObject();


                    writer.WritePropertyName("Time");
                    writer.WriteValue(item.Time);

                    writer.WritePropertyName("MicrosecondsPerQuarterNote");
                    writer.WriteValue(item.Value.MicrosecondsPerQuarterNote);


                    writer.WriteEndObject();
                }
                writer.WriteEndArray();

                writer.WritePropertyName("TimeSignature");

                writer.WriteStartArray();
                IEnumerable<ValueChange<TimeSignature>> TimeSignatures = tempo_map.GetTimeSignatureChanges();
                foreach (ValueChange<TimeSignature> item in TimeSignatures)
                {
                    writer.WriteStartObject();


                    writer.WritePropertyName("Time");
                    writer.WriteValue(item.Time);

                    writer.WritePropertyName("Numerator");
                    writer.WriteValue(item.Value.Numerator);

                    writer.WritePropertyName("Denominator");
                    writer.WriteValue(item.Value.Denominator);


                    writer.WriteEndObject();
                }
                writer.WriteEndArray();

            }
            writer.WriteEndObject();
        }

        /// <summary>
        /// Writes the whole project: the version, settings, accompaniments, singer tracks under
        /// "Tracks", MIDI tracks and the tempo map. These are the keys that LoadAll reads. It
        /// returns false for null data or on any exception, which is logged.
        /// </summary>
        public static bool SaveAll(this CommandData data, ProjectSetting settings , string file_path)
        {
            if (data == null) return false;

            try
            {
                // FileMode.Create truncates an existing file, so a failure part-way can leave a
                // partial project file on disk.
                using (var fs = new FileStream(file_path, FileMode.Create))
                {
                    using (var sw = new StreamWriter(fs, Encoding.UTF8))
                    {
                        JsonWriter writer = new JsonTextWriter(sw);

                        writer.WriteStartObject();

                        writer.WritePropertyName("dalrorenVersion");
                        writer.WriteValue(CommandDataFileVersion);

                        writer.WritePropertyName("ProjectSetting");
                        Save(settings, writer);

                        writer.WritePropertyName("Accompaniments");
                        writer.WriteStartArray();
                        foreach (AccompanimentInfo track_info in data.Accompaniments)
                        {
                            Save(track_info, writer);
                        }
                        writer.WriteEndArray();

                        writer.WritePropertyName("Tracks");

                        writer.WriteStartArray();
                        foreach (SingerTrack track in data.SingerTracks)
                        {
                            Save(track, writer);
                        }
                        writer.WriteEndArray();

                        writer.WritePropertyName("MIDITracks");

                        writer.WriteStartArray();
                        foreach (MIDITrack track in data.MIDITracks)
                        {
                            Save(track, writer);
                        }
                        writer.WriteEndArray();

                        TempoMap tempo_map = data.TempoMap;
                        writer.WritePropertyName("TempoMap");
                        Save(tempo_map, writer);

                        writer.WriteEndObject();
                        // The writer is flushed explicitly before the stream is disposed.
                        writer.Flush();

                        return true;
                    }
                }
            }
            catch (Exception ex)
            {
                Logger.Error(ex);
                return false;
            }
        }

        /// <summary>
        /// Exports every singer track as an object with its notes as "pitchList". Times are in
        /// milliseconds, and the optional "f0" pitch curve comes from the tones dictionary keyed by
        /// TrackID. LoadToneOrigins reads the "ID" and "f0" of this layout back. It returns false
        /// for null data, an empty path, or any exception.
        /// </summary>
        public static bool SaveTracksWithTone(this CommandData data, string file_path, SortedList<string, SortedList<double, double>> tones)
        {
            if (data == null || string.IsNullOrEmpty(file_path))
            {
                return false;
            }

            try
            {
                using (var fs = new FileStream(file_path, FileMode.Create))
                {
                    using (var sw = new StreamWriter(fs, Encoding.UTF8))
                    {
                        JsonWriter writer = new JsonTextWriter(sw);

                        writer.WriteStartArray();

                        foreach (SingerTrack track in data.SingerTracks)
                        {
                            writer.WriteStartObject();

                            writer.WritePropertyName("singer");
                            writer.WriteValue(track.Name);

                            writer.WritePropertyName("ID");
                            writer.WriteValue(track.TrackID);

                            writer.WritePropertyName("Name");
                            writer.WriteValue(track.Name);

                            writer.WritePropertyName("pitchList");
                            writer.WriteStartArray();

                            // Notes are copied into a new list so the sort below does not reorder
                            // the track's own item list.
                            List<BeatItem> Items = new List<BeatItem>();
                            foreach (BeatItem item in track.Items)
                            {
                                Items.Add(item);
                            }

                            // Orders notes by start tick. List.Sort is not stable, so notes with
                            // equal start ticks can come out in any order.
                            Items.Sort(delegate (BeatItem a, BeatItem b)
                            {
                                return (int)(a.StartTick - b.StartTick);
                            });

                            // DictionaryPinyin.GetPinyin receives the sorted notes, and its
                            // returned list is what gets written, so any RecommandPinyin used
                            // below comes from it.
                            List<BeatItem> items = DictionaryPinyin.GetPinyin(Items);


                            for (int i = 0; i < items.Count; i++)
                            {
                                BeatItem item = items[i];
                                writer.WriteStartObject();

                                writer.WritePropertyName("ID");
                                writer.WriteValue(item.ID);

                                writer.WritePropertyName("pinyin");

                                // Explicit pinyin wins, then the recommended pinyin, and an empty
                                // string otherwise.
                                if (item.Pinyin != null && item.Pinyin.Length > 0)
                                {
                                    writer.WriteValue(item.Pinyin);
                                }
                                else if (item.RecommandPinyin != null && item.RecommandPinyin.Length > 0)
                                {
                                    writer.WriteValue(item.RecommandPinyin);
                                }
                                else
                                {
                                    writer.WriteValue("");
                                }

                                long start_tick = item.StartTick;
                                long end_tick = item.StartTick + item.Duration;
                                // Start and end ticks are converted separately through the tempo
                                // map. At 480 ticks per quarter and 500000 microseconds per
                                // quarter, tick 960 maps to 1000000 microseconds, and dividing by
                                // 1000 gives 1000 ms.
                                MetricTimeSpan start_time = TimeConverter.ConvertTo<MetricTimeSpan>(start_tick, data.TempoMap);
                                MetricTimeSpan end_time = TimeConverter.ConvertTo<MetricTimeSpan>(end_tick, data.TempoMap);
                                writer.WritePropertyName("startTime");
                                writer.WriteValue(start_time.TotalMicroseconds / 1000);

                                writer.WritePropertyName("duration");
                                // Duration is end time minus start time rather than a conversion
                                // of the tick length alone, so a tempo change inside the note is
                                // accounted for.
                                writer.WriteValue((end_time.TotalMicroseconds - start_time.TotalMicroseconds) / 1000);

                                writer.WritePropertyName("pitch");
                                writer.WriteValue(item.Track);

                                writer.WritePropertyName("preTime");
                                writer.WriteValue(item.PreTime);

                                writer.WritePropertyName("postTime");
                                writer.WriteValue(item.PostTime);

                                writer.WritePropertyName("Style");
                                writer.WriteValue(item.Style);

                                writer.WriteEndObject();
                            }

                            writer.WriteEndArray();

                            // Only the curve values are written, in key order. The keys are
                            // dropped, and LoadToneOrigins rebuilds them as index times 10.
                            if (tones != null && tones.ContainsKey(track.TrackID))
                            {
                                SortedList<double, double> tone_list = tones[track.TrackID];

                                writer.WritePropertyName("f0");
                                writer.WriteStartArray();
                                foreach (KeyValuePair<double, double> pair in tone_list)
                                {
                                    writer.WriteValue(pair.Value);
                                }
                                writer.WriteEndArray();
                            }

                            writer.WriteEndObject();
                        }


                        writer.WriteEndArray();
                        writer.Flush();

                        return true;
                    }
                }
            }
            catch (Exception ex)
            {
                Logger.Error(ex);
                return false;
            }
        }
        

        /// <summary>
        /// Picks the most frequent positive pitch in pitch_line over the millisecond range from
        /// start to end, using one sample per 10 ms. It returns 0 when there is no curve, when the
        /// range runs past the end of the curve, or when no sample is positive. A 0 result makes
        /// the caller fall back to the note's stored pitch.
        /// </summary>
        static int CalTone(int start, int end, JArray pitch_line)
        {
            if (pitch_line == null)
            {
                return 0;
            }
            SortedList<int, int> tone = new SortedList<int, int>();

            int max_tone;
            // Indexes are milliseconds divided by 10, with integer division. A note from 100 to
            // 150 ms reads samples 10 through 14.
            for (int i = start / 10; i < end / 10; i++)
            {
                if (i >= pitch_line.Count)
                {
                    return 0;
                }

                int tone_item = (int)pitch_line[i];

                if (tone_item > 0)
                {
                    // The first occurrence of a pitch is recorded as 0 and each repeat adds 1.
                    // Counts are therefore one less than the occurrence count, which still ranks
                    // pitches the same way.
                    if (tone.ContainsKey(tone_item))
                    {
                        tone[tone_item] += 1;
                    }
                    else
                    {
                        tone[tone_item] = 0;
                    }
                }

            }

            if (tone.Count <= 0)
            {
                return 0;
            }

            // The comparison uses >= while iterating keys in ascending order, so ties go to the
            // higher pitch. Samples 60, 60, 62 give 60, while samples 60, 62 give 62.
            max_tone = tone.Keys[0];
            foreach (var k_v in tone)
            {
                if (k_v.Value >= tone[max_tone])
                {
                    max_tone = k_v.Key;
                }
            }

            return max_tone;
        }

        /// <summary>
        /// Logs a warning when a non-empty pinyin is not in the supported list. The note is still
        /// imported unchanged.
        /// </summary>
        static void CheckPing(string pinyin, string text, int start_time)
        {
            if (string.IsNullOrEmpty(pinyin))
            {
                return;
            }

            if (SupportPinYin.IsPinyinSupported(pinyin) == true)
            {
                return;
            }

            Logger.Warn(string.Format("start_time = {0}, text={1}, pingyin({2}) 不符合规范", start_time, text, pinyin));
        }

        /// <summary>
        /// Writes one singer track as a standalone JSON file holding the singer name, syn_mode, the
        /// sorted notes as "pitchList" with times in milliseconds, and the full pitch curve as
        /// "pitch_line". It returns false for a null track or on any exception, including a null
        /// tone_list, which fails during enumeration.
        /// </summary>
        public static bool SaveCappellaAudioData(this SingerTrack track, SortedList<double, double> tone_list, TempoMap tempo_map, int syn_mode, string file_path)
        {
            if (track == null) return false;

            try
            {
                using (var fs = new FileStream(file_path, FileMode.Create))
                {
                    // Uses UTF-8 without a byte order mark, unlike the project file writers, which
                    // pass Encoding.UTF8 and so emit one.
                    using (var sw = new StreamWriter(fs, new UTF8Encoding(false)))
                    {
                        JsonWriter writer = new JsonTextWriter(sw);

                        writer.WriteStartObject();

                        writer.WritePropertyName("singer");
                        writer.WriteValue(track.Name);

                        writer.WritePropertyName("syn_mode");
                        writer.WriteValue(syn_mode);

                        writer.WritePropertyName("pitchList");
                        writer.WriteStartArray();

                        int count = 0;
                        List<BeatItem> Items = new List<BeatItem>();
                        foreach (BeatItem item in track.Items)
                        {
                            Items.Add(item);
                        }

                        Items.Sort(delegate (BeatItem a, BeatItem b)
                        {
                            return (int)(a.StartTick - b.StartTick);
                        });
                       

                        List<BeatItem> items = DictionaryPinyin.GetPinyin( Items);


                        foreach (BeatItem item in items)
                        {

                            writer.WriteStartObject();

                            writer.WritePropertyName("ID");
                            // IDs here are sequential positions in sorted order, starting at 0,
                            // and not the notes' own IDs.
                            writer.WriteValue(count++);
                           

                            string pinyin = "";
                            if(item.Pinyin != null && item.Pinyin.Length > 0)
                            {
                                pinyin = item.Pinyin;
                            }
                            else if(item.RecommandPinyin != null && item.RecommandPinyin.Length > 0)
                            {
                                pinyin = item.RecommandPinyin;
                            }

                            writer.WritePropertyName("pinyin");

                            writer.WriteValue( pinyin );

                            writer.WritePropertyName("text");
                            writer.WriteValue(item.Lyric);

                            // Each endpoint is converted through the tempo map and truncated to
                            // whole milliseconds before subtracting, so the written duration is a
                            // difference of rounded ends.
                            long start_time = TimeConverter.ConvertTo<MetricTimeSpan>(item.StartTick, tempo_map).TotalMicroseconds / 1000;
                            long end_time = TimeConverter.ConvertTo<MetricTimeSpan>(item.StartTick + item.Duration, tempo_map).TotalMicroseconds / 1000;
                            writer.WritePropertyName("startTime");
                            writer.WriteValue(start_time);

                            writer.WritePropertyName("duration");
                            writer.WriteValue(end_time - start_time);

                            writer.WritePropertyName("pitch");
                            writer.WriteValue(item.Track);

                            writer.WritePropertyName("preTime");
                            writer.WriteValue(item.PreTime);

                            writer.WritePropertyName("postTime");
                            writer.WriteValue(item.PostTime);

                            writer.WritePropertyName("style");
                            writer.WriteValue(item.Style);
                            // Rest and breath styles are also exported as 0/1 "pause" and
                            // "ventilate" flags next to the raw style value.
                            writer.WritePropertyName("pause");
                            writer.WriteValue(item.Style == BeatItem.style.rest ? 1 : 0);
                            writer.WritePropertyName("ventilate");
                            writer.WriteValue(item.Style == BeatItem.style.breath ? 1 : 0);
                            

                            writer.WriteEndObject();
                        }

                        writer.WriteEndArray();


                        writer.WritePropertyName("pitch_line");
                        writer.WriteStartArray();

                        // Only the values are written, so the curve's time keys are lost and a
                        // reader must infer spacing from position. CalTone assumes 10 ms per
                        // entry.
                        foreach (KeyValuePair<double, double> pair in tone_list)
                        {
                            writer.WriteValue(pair.Value);
                        }
                        writer.WriteEndArray();

                        writer.WriteEndObject();
                        writer.Flush();

                        return true;
                    }
                }
            }
            catch (Exception ex)
            {
                Logger.Error(ex);
                return false;
            }
        }

        /// <summary>
        /// Reads a pitchList and pitch_line payload back into beat items and a pitch curve. It is
        /// the reverse of SaveCappellaAudioData. It returns false when the text is not an object or
        /// has no "pitchList" array. Malformed JSON makes JToken.Parse throw, and that exception is
        /// not caught here.
        /// </summary>
        public static bool CappellaAudioDataToBeatItems(string json_str, TempoMap tempo_map, out List<BeatItem> beat_items, out List<double> tone_list)
        {
            // Both out lists are created first, so callers get empty lists rather than null on
            // every false return.
            beat_items = new List<BeatItem>();
            tone_list = new List<double>();

            JObject json_array = JToken.Parse(json_str) as JObject;
            if (json_array == null)
            {
                return false;
            }

            JArray jarry_pitch_list = json_array["pitchList"] as JArray;
            if (jarry_pitch_list == null)
            {
                return false;
            }
            
            // The pitch curve is optional. When it is absent, CalTone returns 0 and each note
            // keeps its own "pitch".
            JArray jarry_pitch_line = json_array["pitch_line"] as JArray;
            for (int i = 0; i < jarry_pitch_list.Count; i++)
            {
                JToken item = jarry_pitch_list[i];
                BeatItem beat_item;
                beat_item = new BeatItem();

                // Imported notes always get full velocity, and their IDs are left at the default.
                beat_item.Velocity = 127;
                beat_item.Lyric = item.Value<string>("text");
                beat_item.Pinyin = item.Value<string>("pinyin");

                int start_time = item.Value<int>("startTime");
                int end_time = start_time + item.Value<int>("duration");

                CheckPing(beat_item.Pinyin, beat_item.Lyric, start_time);

                // Millisecond times become microseconds and then ticks through the tempo map.
                // Duration is end tick minus start tick, so tempo changes inside the note are
                // respected.
                beat_item.StartTick = TimeConverter.ConvertFrom(new MetricTimeSpan((long)(start_time * 1000)), tempo_map);
                beat_item.Duration = (int)(TimeConverter.ConvertFrom(new MetricTimeSpan((long)(end_time * 1000)), tempo_map) - beat_item.StartTick);

                beat_item.PreTime = item.Value<double>("preTime");
                beat_item.PostTime = item.Value<double>("postTime");


                // The dominant pitch from the curve over the note's time span overrides the stored
                // "pitch" whenever one is found.
                int tone_item = CalTone(start_time, end_time, jarry_pitch_line);
                beat_item.Track = tone_item > 0 ? tone_item : item.Value<int>("pitch");
                // Style defaults to 0 when the field is missing.
                beat_item.Style =  (BeatItem.style)item.Value<int?>("style").GetValueOrDefault();

                beat_items.Add(beat_item);
            }


            // The curve values are copied in order, one per array entry, with no time keys.
            if (jarry_pitch_line != null && jarry_pitch_line.Count > 0)
            {
                for (int i = 0; i < jarry_pitch_line.Count; i++)
                {
                    tone_list.Add((double)jarry_pitch_line[i]);
                }
            }


            return true;
        }

        /// <summary>
        /// Builds the same note payload as SaveCappellaAudioData for the one track whose TrackID
        /// equals singer and returns it as a JSON string. Pinyin is lowercased and lyrics are
        /// included only when with_lyric is set. If no track matches, it returns "{}". If the
        /// matching track has no notes, it returns an empty string.
        /// </summary>
        public static string GetVSingerData(this CommandData data, string singer, SortedList<double, double> tone_list, bool with_lyric, int syn_mode)
        {

            JObject json_info = new JObject();   
            foreach (SingerTrack track in data.SingerTracks)
            {
                // Only the first matching track is used, because the loop breaks after it.
                if (singer == track.TrackID)
                {

                    List<BeatItem> Items = new List<BeatItem>();
                    foreach (BeatItem item in track.Items)
                    {
                        Items.Add(item);
                    }

                    Items.Sort(delegate (BeatItem a, BeatItem b)
                    {
                        return (int)(a.StartTick - b.StartTick);
                    });


                    List<BeatItem> items = DictionaryPinyin.GetPinyin(Items);


                    JArray jarry_items = new JArray();

                    // An empty track returns an empty string rather than an empty JSON object, so
                    // callers can test for empty to skip synthesis.
                    if (items.Count == 0)
                    {
                        return "";
                    }
                    else
                    {
                        json_info.Add("singer", track.Name);

                        json_info.Add("syn_mode", syn_mode);
                    }

                    for (int i = 0; i < items.Count; i++)
                    {
                        BeatItem item = items[i];

                        JObject json_item = new JObject();
                        // Unlike SaveCappellaAudioData, this uses each note's own ID rather than
                        // its position.
                        json_item.Add("ID", item.ID);

                        string pinyin = "";
                        if (item.Pinyin != null && item.Pinyin.Length > 0)
                        {
                            pinyin = item.Pinyin;
                        }
                        else if (item.RecommandPinyin != null && item.RecommandPinyin.Length > 0)
                        {
                            pinyin = item.RecommandPinyin;
                        }

                        json_item.Add("pinyin", pinyin.ToLower());

                        if (with_lyric)
                        {
                            json_item.Add("text", item.Lyric);
                        }

                        long start_tick = item.StartTick;
                        long end_tick = item.StartTick + item.Duration;
                        MetricTimeSpan start_time = TimeConverter.ConvertTo<MetricTimeSpan>(start_tick, data.TempoMap);
                        MetricTimeSpan end_time = TimeConverter.ConvertTo<MetricTimeSpan>(end_tick, data.TempoMap);
                        json_item.Add("startTime", start_time.TotalMicroseconds / 1000);

                        json_item.Add("duration", (end_time.TotalMicroseconds - start_time.TotalMicroseconds) / 1000);

                        json_item.Add("pitch", item.Track);

                        json_item.Add("preTime", item.PreTime);

                        json_item.Add("postTime", item.PostTime);

                        json_item.Add("pause", item.Style == BeatItem.style.rest ? 1 : 0);
                        json_item.Add("ventilate", item.Style == BeatItem.style.breath ? 1 : 0);

                        jarry_items.Add(json_item);
                        
                    }

                    json_info.Add("pitchList", jarry_items);


                    // The curve is attached only when it has points, so a caller with no curve
                    // gets a payload without "pitch_line".
                    if (tone_list != null && tone_list.Count > 0)
                    {
                        JArray jarry_f0 = new JArray();
                        foreach (KeyValuePair<double, double> pair in tone_list)
                        {
                            jarry_f0.Add(pair.Value);
                        }

                        json_info.Add("pitch_line", jarry_f0);
                    }


                    break;
                }
            }

            return Newtonsoft.Json.JsonConvert.SerializeObject(json_info);
        }
    
        /// <summary>
        /// Adds publishing fields to json: the first track's singer, template ID, display name,
        /// image URL and synthesis hash, plus comma-joined lists of all singer names and hashes. It
        /// also adds a per-track lyric timeline under "lyrics" and an LRC text under "lyric". The
        /// final Add calls require that json does not already hold "singers", "synthetize_hashs" or
        /// "lyrics", because JObject.Add throws on a duplicate name.
        /// </summary>
        public static bool GetPublishOpusData( this CommandData data, ref Newtonsoft.Json.Linq.JObject json)
        {
            JArray jarry_lyrics = new JArray();

            string singers = "";
            string synthetize_hashs = "";

            foreach (SingerTrack track in data.SingerTracks)
            {
                // Tracks without an ID, and below, tracks without notes, are left out of every
                // list.
                if (string.IsNullOrEmpty( track.TrackID) == true)
                {
                    continue;
                }

                List<BeatItem> Items = new List<BeatItem>();
                foreach (BeatItem item in track.Items)
                {
                    Items.Add(item);
                }

                Items.Sort(delegate (BeatItem a, BeatItem b)
                {
                    return (int)(a.StartTick - b.StartTick);
                });


                List<BeatItem> items = DictionaryPinyin.GetPinyin(Items);

                if (items.Count == 0)
                {
                    continue;
                }




                // The singer details come from TrackUtilities rather than the track's stored
                // SingerInfo.
                SingerInfo singer_info = TrackUtilities.GetSingerInfo(track);


                JObject jarry_one = new JObject();

                jarry_one.Add("singer", track.Name);
                jarry_one.Add("singer_name", singer_info.DisplayName);

                if (string.IsNullOrEmpty(track.Name) == false)
                {
                    if (string.IsNullOrEmpty(singers) == true)
                    {
                        singers = track.Name;
                    }
                    else
                    {
                        singers = singers + "," + track.Name;
                    }
                    // Single-value fields are added only if absent, so the first qualifying track
                    // fills them and later tracks contribute only to the comma lists.
                    if (json.ContainsKey("singer") == false)
                    {
                        json.Add("singer", track.Name);
                    }
                }

                if (json.ContainsKey("singer_template_id") == false)
                {
                    json.Add("singer_template_id", singer_info.TemplateID);
                    json.Add("singer_cn_name", singer_info.DisplayName);
                }

                if (json.ContainsKey("imgurl") == false)
                {
                    json.Add("imgurl", singer_info.image_url);
                }


                // Each track's synthesis hash is looked up by TrackID. An empty result adds
                // nothing to either the single or the joined field.
                string md5 = VirtualSinger.Get().GetSynthetizeHash(track.TrackID);
                if (string.IsNullOrEmpty(md5) == false && json.ContainsKey("synthetize_hash") == false)
                {
                    json.Add("synthetize_hash", md5);
                }

                if (string.IsNullOrEmpty(md5) == false)
                {
                    if (string.IsNullOrEmpty(synthetize_hashs) == true)
                    {
                        synthetize_hashs = md5;
                    }
                    else
                    {
                        synthetize_hashs = synthetize_hashs + "," + md5;
                    }
                }

                
                    // Lyric-line state carried across the notes of one track: the parser
                    // accumulates finished lines, line is the line being built, and unit is the
                    // last syllable, which a following '-' note can extend.
                    LyricParser lyric_parser = null;
                    LyricLine line = null;
                    LyricUnit unit = null;

                    JArray jarry_items = new JArray();
                    for (int i = 0; i < items.Count; i++)
                    {
                        BeatItem item = items[i];


                        JObject json_item = new JObject();

                        long start_time = TimeConverter.ConvertTo<MetricTimeSpan>(item.StartTick, data.TempoMap).TotalMicroseconds / 1000;
                        long end_time = TimeConverter.ConvertTo<MetricTimeSpan>(item.StartTick + item.Duration, data.TempoMap).TotalMicroseconds / 1000;

                        json_item.Add("start_time", LyricParser.FormatTimeMs((int)start_time));


                        json_item.Add("text", item.Lyric);

                        json_item.Add("duration", end_time - start_time);

                        jarry_items.Add(json_item);

                        // The LRC text is built only while json has no "lyric" key. Since it is
                        // added after the first track that gets this far, only that track's lyrics
                        // become the LRC.
                        if (json.ContainsKey("lyric") == false && string.IsNullOrWhiteSpace(item.Lyric) == false)
                        {
                            bool need_end_line = item.Lyric.Contains("\n");
                            // A lyric starting with '-' continues the previous syllable. It
                            // stretches that unit's duration to this note's end instead of
                            // starting a new unit. With no open line, the note is skipped for LRC
                            // purposes, though it stays in the per-track list already added above.
                            if (item.Lyric.Length > 0 && item.Lyric[0] == '-')
                            {
                                if (unit != null)
                                {
                                    unit.Duration = (int)(end_time - unit.StartTime);
                                }
                                if (line == null)
                                {
                                    continue;
                                }
                            }
                            else
                            {
                                // A new line starts lazily at the first ordinary syllable after
                                // the previous line closed.
                                if (line == null)
                                {
                                    line = new LyricLine();
                                }

                                unit = new LyricUnit();
                                // Line breaks are stripped from the stored syllable text. The
                                // break itself is handled through need_end_line below.
                                unit.Text = Regex.Replace(item.Lyric, @"([\r\n])", "");
                                unit.StartTime = (int)start_time;
                                unit.Duration = (int)(end_time - unit.StartTime);
                                line.AddUnit(unit);
                            }

                            // A lyric containing a newline closes the current line. With units at
                            // 1000 ms lasting 500 ms and at 1600 ms lasting 400 ms, the line
                            // starts at 1000 and lasts 1600 + 400 - 1000 = 1000 ms.
                            if (need_end_line)
                            {
                                LyricUnit first_unit = line.GetUnit(0);
                                LyricUnit last_unit = line.GetUnit(line.GetUnitCount() - 1);
                                line.SetStartTime(first_unit.StartTime);
                                line.SetDuration(last_unit.StartTime + last_unit.Duration - first_unit.StartTime);

                                if (lyric_parser == null)
                                {
                                    lyric_parser = new LyricParser();
                                }
                                lyric_parser.AddLine(line);
                                line = null;
                            }
                        }



                    }

                    jarry_one.Add("lyric", jarry_items);
                    jarry_lyrics.Add(jarry_one);

                    // Any line still open when the notes run out is closed the same way. A track
                    // with no lyric text yields an empty "lyric" string.
                    if (json.ContainsKey("lyric") == false)
                    {
                        if (line != null)
                        {
                            LyricUnit first_unit = line.GetUnit(0);
                            LyricUnit last_unit = line.GetUnit(line.GetUnitCount() - 1);
                            line.SetStartTime(first_unit.StartTime);
                            line.SetDuration(last_unit.StartTime + last_unit.Duration - first_unit.StartTime);

                            if (lyric_parser == null)
                            {
                                lyric_parser = new LyricParser();
                            }
                            lyric_parser.AddLine(line);
                            line = null;
                        }


                        // Adding "lyric" here stops LRC building for every later track.
                        json.Add("lyric", lyric_parser == null ? "" : lyric_parser.GetLRCContent(false));
                    }
                
            }

            // These keys are added once, after all tracks.
            json.Add("singers", singers);
            json.Add("synthetize_hashs", synthetize_hashs);
            json.Add("lyrics", Newtonsoft.Json.JsonConvert.SerializeObject(jarry_lyrics));

            return true;
        }

        /// <summary>
        /// Reads a file in the SaveTracksWithTone layout and returns each track's "f0" curve keyed
        /// by TrackID. The curve is re-keyed as 0, 10, 20 and so on, one key per value. It returns
        /// null for an empty path or an empty or non-array root. Errors opening or parsing the file
        /// are not caught here and reach the caller.
        /// </summary>
        public static SortedList<string, SortedList<double, double>> LoadToneOrigins(string file_path)
        {
            if (string.IsNullOrEmpty(file_path))
            {
                return null;
            }

            // The file is opened with FileMode.Open, so a missing file throws here instead of
            // returning null.
            using (FileStream fs = new FileStream(file_path, FileMode.Open))
            {
                using (var streamReader = new StreamReader(fs, Encoding.UTF8))
                {
                    JsonReader reader = new JsonTextReader(streamReader);
                    if (reader == null)
                    {
                        return null;
                    }

                    JArray json_array = JToken.Load(reader) as JArray;
                    if (json_array == null || json_array.Count <= 0)
                    {
                        return null;
                    }
                    SortedList<string, SortedList<double, double>> track_item_tone = new SortedList<string, SortedList<double, double>>();

                    for (int i = 0; i < json_array.Count; i++)
                    {
                        try
                        {
                            JToken track_item = json_array[i];

                            string ID = track_item.Value<string>("ID");
                            if (string.IsNullOrEmpty(ID) == true)
                            {
                                continue;
                            }

                            JArray jarry_tones = track_item["f0"] as JArray;

                            if(jarry_tones != null)
                            {
                                SortedList<double, double> tone_item_list = new SortedList<double, double>();

                                for (int j = 0; j < jarry_tones.Count; j++)
                                {
                                    double tone_value = (double)jarry_tones[j];

                                    // Position j maps to key j times 10, restoring the 10 ms
                                    // spacing that CalTone and the export writers assume.
                                    tone_item_list.Add(j * 10.0, tone_value);
                                }

                                // SortedList.Add throws on a repeated ID. The catch below logs it,
                                // so the first track with that ID keeps its curve.
                                track_item_tone.Add(ID, tone_item_list);
                            }    
                        }
                        catch(Exception ex)
                        {
                            // A bad entry is logged and skipped, so one malformed track does not
                            // discard the curves already read.
                            Logger.Error(ex);
                        }


                    }
                    return track_item_tone;
                }
            }
        }
    }
}
