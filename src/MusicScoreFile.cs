/*
 * Holds one open song project and is the entry point for most edits to it. Track, note, tempo and
 * accompaniment changes are forwarded to a CommandManager that owns the current CommandData and
 * its undo history, while file dialogs, loading, saving and MIDI import are done here. NewProject
 * is where a manager is built and its DataChanged event is wired to OnDataChanged, and both the
 * constructor and every file open end there. Dirty state has two sources: the command ID recorded
 * at the last save or load, and a separate flag for mixer and setting edits written directly onto
 * track objects outside the command manager. Note and track IDs come from two counters that a load
 * seeds from the file, and all ticks use the 480-per-quarter project resolution.
 */
using dalroren.Player;
using Melanchall.DryWetMidi.Common;
using Melanchall.DryWetMidi.Core;
using Melanchall.DryWetMidi.Devices;
using Melanchall.DryWetMidi.Interaction;
using Microsoft.Win32;
using Newtonsoft.Json.Linq;
using NLog;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Windows;
using static dalroren.components.Piano;

namespace dalroren
{
    public class MusicScoreFile
    {
        //开启全局
        private static readonly Logger Logger = LogManager.GetCurrentClassLogger();

        // 工程数据

        // 命令管理器
        private CommandManager command_manager_;

        // 最大BeatItem ID
        private int max_item_id_;

        // 最大Track ID
        private int max_trck_id_;

        // 文件路径
        private string file_path_;

        // 数据状态
        private bool data_changed_;

        /// <summary>
        /// Set by edits written straight onto track objects or settings (EQ, volume, mute, project
        /// settings), which do not pass through the command manager. Once true, OnDataChanged keeps
        /// DataChanged true even when undo returns to the saved command, until SaveFile or
        /// NewProject clears it.
        /// </summary>
        private bool irrevocable_data_changed_;

        // 节拍间隔tick
        public static readonly short TicksPerQuarterNote = 480;

        /// <summary>
        /// Starts with an empty default project so command_manager_ and Setting are set before any
        /// member is used; no handlers are attached yet, so the events NewProject raises here reach
        /// no listener.
        /// </summary>
        public MusicScoreFile()
        {
            NewProject();
        }

        // 项目路径
        public string FilePath
        {
            get
            {
                return file_path_;
            }
            // Private, so only NewProject and SaveFile change the path. The event fires only on a
            // real change, so saving again to the same path raises nothing.
            private set
            {
                if (file_path_ != value)
                {
                    file_path_ = value;
                    if (ProjectPathChangedEvent != null)
                    {
                        ProjectPathChangedEvent(file_path_);
                    }
                }
            }
        }

        // 数据变化事件
        public event OnDataChanged DataChangedEvent;

        // 项目路径变化事件
        public event OnProjectPathChanged ProjectPathChangedEvent;

        //临时
        public int SynMode { get { return Setting.SynMode; } }

        public event DataStateChanged DataStateChangedEvent;

        public event SettingsChanged SettingsChangedEvent;

        /// <summary>
        /// Raised by SetMasterVolume, Solo and UnmuteAllTrack once for each track whose volume
        /// actually changes.
        /// </summary>
        public event TrackVolumeChanged TrackVolumeChangedEvent;

        public event TrackEQChanged TrackEQChangedEvent;

        /// <summary>
        /// Raised by LoadMidi after one track's notes and the tempo map have been replaced.
        /// </summary>
        public event OnLoadedMIDI LoadedMIDIEvent;

        /// <summary>
        /// Raised at the start of NewProject, before settings or data are replaced;
        /// NewProjectLoadedEvent follows once the new data, flags and clean point are in place.
        /// </summary>
        public event OnNewProject NewProjectEvent;

        public event OnNewProjectLoaded NewProjectLoadedEvent;

        /// <summary>
        /// Raised by ImportMidi with the imported path, after the new tracks are added and any
        /// channel conflict message has been shown.
        /// </summary>
        public event OnImportedMIDI ImportedMIDIIEvent;
        // 工程变更
        public bool DataChanged
        {
            get
            {
                return data_changed_;
            }
            // Raises DataStateChangedEvent only on a transition, so repeated assignments of the
            // same value during one load or save stay silent.
            set
            {
                if (data_changed_ != value)
                {
                    data_changed_ = value;
                    if (DataStateChangedEvent != null)
                    {
                        DataStateChangedEvent();
                    }
                }
            }
        }

        public bool CanRedo
        {
            get
            {
                return command_manager_.CanRedo;
            }
        }

        public bool CanUndo
        {
            get
            {
                return command_manager_.CanUndo;
            }
        }

        public bool IsAIProject
        {
            get
            {
                // Reads the current Setting, which NewProject replaces on every open, so the
                // answer can change after a load.
                return Setting.ProjectType == ProjectType.AI;
            }
        }

        //保存记录
        private long saved_data_id_ = -1;

        //检查伴奏时间
        public SortedList<string, TimeSpan> AcompanimentDurationMap
        {
            // Durations by file path; AddAccompaniment adds entries, and OnDataChanged rebuilds
            // the whole map from the current accompaniment list, which drops paths no longer in
            // use.
            get; private set;
        } = new SortedList<string, TimeSpan>();

        //要求保存
        public bool RequestToSave(string msg)
        {
            // Returns false only when the user cancels or the chosen save fails. Answering No, or
            // having nothing unsaved, returns true so the caller may go on and discard the
            // project. An empty msg falls back to the built-in prompt.
            if (DataChanged == true)
            {
                KMessageBox.Result result = KMessageBox.Show(string.IsNullOrEmpty(msg) ? "当前工程未保存，是否保存当前工程？" : msg
                    , "歌叽歌叽"
                    , KMessageBox.Button.YesNoCancel);
                if (result == KMessageBox.Result.Cancel)
                {
                    return false;
                }
                else if (result == KMessageBox.Result.Yes)
                {
                    return Save();
                }
            }
            return true;
        }

        //打开工程文件对话框
        public bool OpenFile()
        {
            Microsoft.Win32.OpenFileDialog open_file_dialog = new Microsoft.Win32.OpenFileDialog();
            open_file_dialog.Filter = "歌叽歌叽项目 (*.gj)|*.gj|All Files (*.*)|*.*";
            open_file_dialog.FilterIndex = 1;
            // A dismissed dialog returns false without a message; only a failed load shows an
            // error.
            if (open_file_dialog.ShowDialog() == true)
            {
                if (OpenFile(open_file_dialog.FileName) == false)
                {
                    KMessageBox.Show("打开项目文件出错：" + open_file_dialog.FileName);
                    return false;
                }
                return true;
            }
            return false;
        }

        //加载伴奏文件
        public string AddAccompaniment(string path)
        {
            try
            {
                // A zero duration, from an unreadable file or an audio file that is neither mono
                // nor stereo, is treated as failure and yields null. Exceptions from the MIDI
                // branch of GetAccompanimentDuration, which that method does not catch, are caught
                // and logged here.
                TimeSpan duration = GetAccompanimentDuration(path);
                if (duration != TimeSpan.Zero)
                {
                    // Caching the duration before the command runs lets a later rebuild in
                    // OnDataChanged reuse it instead of opening the file again.
                    if (AcompanimentDurationMap.ContainsKey(path) == false)
                    {
                        AcompanimentDurationMap.Add(path, duration);
                    }
                    // Returns whatever string the command manager gives back for the new
                    // accompaniment.
                    return command_manager_.AddAccompaniment(CreateTrackID(), path);
                }
            }
            catch (Exception e)
            {
                Logger.Error(e);
            }
            return null;
        }

        //移除伴奏文件
        public bool RemoveAccompaniment(string id)
        {
            return command_manager_.RemoveAccompaniment(id);
        }

        //打开工程文件
        public bool OpenFile(string file_path)
        {
            // Opening by path always records the file in the recent-project history.
            return OpenFile(file_path,true); //加入记录;
        }
        public bool OpenFile(string file_path, bool add_to_history)
        {
            Logger.Info("打开项目:{}", file_path);
            var settings = new ProjectSetting();
            // settings is handed to LoadAll and afterwards becomes the project's settings. A null
            // result means the file could not be read, and the open project is left untouched
            // because nothing has changed before this check.
            CommandData data = CommandDataSerialize.LoadAll(file_path, settings);
            if (data == null)
            {
                return false;
            } 
            //排序INDEX
            int index = 0;
            // Renumbers SortIndex to 0..n-1 in the current sorted order, so gaps in the stored
            // indexes close up; for example, stored indexes 2, 5, 9 become 0, 1, 2.
            foreach (var track in data.AllTracksSorted)
            {
                 track.SetSortIndex(index++);
            }
            //加入记录
            if (add_to_history == true)
            ProjectHistory.Get().AddItem(file_path);

            // The highest item and track IDs found in the file seed the counters, so notes and
            // tracks created later get IDs above every loaded one.
            NewProject(file_path, CommandDataSerialize.GetMaxBeatItemID(data), CommandDataSerialize.GetMaxTrackID(data), data, settings);
            return true;
        }

        //保存到指定文件
        public bool SaveAs()
        {
            Microsoft.Win32.SaveFileDialog save_file_dialog = new Microsoft.Win32.SaveFileDialog();
            save_file_dialog.Filter = "歌叽歌叽项目 (*.gj)|*.gj|All Files (*.*)|*.*";
            save_file_dialog.FilterIndex = 1;
            // Cancelling the dialog returns false and leaves the path and the dirty state as they
            // were.
            if (save_file_dialog.ShowDialog() == true)
            {
                return SaveFile(save_file_dialog.FileName);
            }
            return false;
        }

        //保存工程文件
        public bool Save()
        {
            // A project that has never been saved or opened has an empty path, so saving routes
            // through the Save As dialog.
            if (string.IsNullOrEmpty(FilePath))
            {
                return SaveAs();
            }
            return SaveFile(FilePath);
        }

        //生成轨道ID
        private string CreateTrackID()
        {
            // Pre-increment: after a reset to 0, the first ID handed out is "1". An ID is consumed
            // even if the caller never adds the track, which only leaves a gap.
            ++max_trck_id_;
            return max_trck_id_.ToString();
        }

        private BaseKeyMode GetDefaultKeyMode()
        {
            return GetDisplayBaseKeyMode(RegistryConfig.Default.DefaultKeyboard);
        }

        //创建歌轨
        public SingerTrack CreateSingerTrack(SingerInfo singer)
        {

            // Only builds the track object, with the singer's name and an empty note list and
            // volume map. It joins the project when it is placed in CommandData or passed to
            // AddSingerTrack.
            return new SingerTrack(
                null,
                new List<BeatItem>(),
                new KeyboardSettings(GetDefaultKeyMode(), KeyTypeMode.Simple),
                CreateTrackID(),
                singer.Name,
                new VolumeMap(),
                null,
                null
                );
        }

        //设置伴奏歌轨AI获取属性
        public void SetAIAssistInfo(string track_id, AIAssistInfo info)
        {
            command_manager_.SetAIAssistInfo(track_id, info);
        }

        //设置歌轨排序
        public bool SortTracks(Dictionary<string, int> sort_map)
        {
            return command_manager_.SortTracks(sort_map);
        }

        //检查MIDI通道
        public bool HasMIDIChannel(byte channel)
        {
            // Scans every MIDI track; any one track on the channel makes this true.
            return MIDITracks.Where(t => t.Channel == channel).Count() != 0;
        }

        //创建MIDI音轨
        public MIDITrack CreateMIDITrack()
        {
            // Channel 9 is kept for percussion through CreateChannel9MIDITrack. A new melodic
            // track is therefore refused once 16 tracks exist, or once 15 exist and one of them is
            // on channel 9.
            if (MIDITracks.Count >= 16 || (MIDITracks.Count >= 15 && HasMIDIChannel(9)))
            {
                return null;
            }
            byte channel = 0;
            // Takes the lowest free channel other than 9; for example, with tracks on 0, 1 and 9
            // it picks 2.
            for (byte i = 0; i < 16; ++i)
            {
                if (HasMIDIChannel(i) == false && i != 9)
                {
                    channel = i;
                    break;
                }
            }

            // Built but not added to the project; the name carries the channel number, for example
            // MIDI(2) for channel 2.
            return new MIDITrack(
                new List<BeatItem>(),                     
                new KeyboardSettings() { KeyMode = GetDefaultKeyMode()},
                CreateTrackID(),
                string.Format("MIDI({0})", channel), 0, 0,
                channel,
                new ControlMap()
                );
        }

        public MIDITrack CreateChannel9MIDITrack()
        {
            // Only one percussion track is allowed, so this returns null as soon as any track uses
            // channel 9. The new track gets beat-style keys.
            if (HasMIDIChannel(9))
            {
                return null;
            }
            return new MIDITrack(
                new List<BeatItem>(),
                new KeyboardSettings() { KeyMode = GetDefaultKeyMode(), KeyType = KeyTypeMode.Beat },
                CreateTrackID(),
                "打击乐", 0, 0,
                9,
                new ControlMap()
                );
        }

        //重置成一个空工程
        public void ResetProject(bool allow_undo)
        {
            // Both counters restart at 0, so the new default track and later notes get IDs from 1
            // again. Unlike NewProject, this leaves the path, settings and dirty flags as they
            // are.
            max_item_id_ = 0;
            max_trck_id_ = 0;
            SingerTrack track = CreateSingerTrack(SingerList.Get().DefaultSinger);


            // Default tempo and time signature come from config and are set at tick 0 on a map at
            // the 480 project resolution.
            var tempo_manager = new TempoMapManager(new TicksPerQuarterNoteTimeDivision(TicksPerQuarterNote));
            tempo_manager.SetTempo(0, Tempo.FromBeatsPerMinute(RegistryConfig.Default.DefaultTempo));
            tempo_manager.SetTimeSignature(0, new TimeSignature(RegistryConfig.Default.DefaultNumerator,
                RegistryConfig.Default.DefaultDenominator));
            CommandData data = new CommandData(
                                    new SingerTrackList() { track },
                                    tempo_manager.TempoMap,
                                    new AccompanimentList(), new MIDITrackList());
            // clear is the inverse of allow_undo, so with allow_undo true the command manager is
            // told not to clear, which keeps the reset undoable.
            command_manager_.ResetCommandData(data, allow_undo == false);
        }

        //重置目录
        public void ResetCommandData(CommandData data, bool clear)
        {
            command_manager_.ResetCommandData(data, clear);
        }



        //重置成一个空工程
        public void NewProject()
        {
            // An empty path marks the project as never saved, which makes the next Save open a
            // dialog.
            NewProject(string.Empty, 0, 0, null, new ProjectSetting());
        }

        //重置成一个新工程
        private void NewProject(string file, int max_item_id, int max_trck_id, CommandData data, ProjectSetting settings)
        {
            FilePath = file;
            max_item_id_ = max_item_id;
            max_trck_id_ = max_trck_id;
            // Listeners are told before anything is replaced, so they still see the old data at
            // this point.
            if (NewProjectEvent != null)
            {
                NewProjectEvent(); //发送创建消息
            }
            // Setting is compared by reference and every caller here passes a freshly created
            // object, so SettingsChangedEvent always fires on a load. The DataChanged it sets is
            // cleared further down.
            SetProjectSetting(settings == null ? new ProjectSetting() : settings);
            // With no loaded data, builds the same one-track default project as ResetProject.
            if (data == null)
            {
                SingerTrack track = CreateSingerTrack(SingerList.Get().DefaultSinger);
                var tempo_manager = new TempoMapManager(new TicksPerQuarterNoteTimeDivision(TicksPerQuarterNote));
                tempo_manager.SetTempo(0, Tempo.FromBeatsPerMinute(RegistryConfig.Default.DefaultTempo));
                tempo_manager.SetTimeSignature(0, new TimeSignature(RegistryConfig.Default.DefaultNumerator,
                    RegistryConfig.Default.DefaultDenominator));
                data = new CommandData(
                                        new SingerTrackList() { track },
                                        tempo_manager.TempoMap,
                                        new AccompanimentList(), new MIDITrackList());
            }
            // A new manager means a new, empty undo history. Subscribing here routes every later
            // command's change to OnDataChanged.
            command_manager_ = new CommandManager(data);
            command_manager_ .DataChanged += OnDataChanged;
            // Pushes the whole new data to listeners as a CommandAllChanged with a null previous
            // state.
            OnDataChanged(null, command_manager_.CurrentData, new CommandAllChanged());
            // Cleared last, because SetProjectSetting and the OnDataChanged call above both set
            // DataChanged to true; clearing earlier would leave a just-opened project looking
            // unsaved.
            irrevocable_data_changed_ = false;
            DataChanged = false;
            // The command ID at load time becomes the clean point. Undo or redo that brings
            // CurrentCommandID back to it makes OnDataChanged report no changes, unless an
            // irrevocable edit was made.
            saved_data_id_ = command_manager_.CurrentCommandID;
            if (NewProjectLoadedEvent != null)
            {
                NewProjectLoadedEvent(); //发送打开完成消息
            }
        }

        //保存到指定文件
        private bool SaveFile(string file_path)
        {
            Logger.Info("保存项目:{}", file_path);
            // On failure the path, history and dirty state stay as they were, so the project still
            // counts as unsaved.
            if (!CommandDataSerialize.SaveAll(command_manager_.CurrentData, Setting, file_path))
            {
                Logger.Error("保存项目失败:{}", file_path);
                return false;
            }
            // Setting FilePath here makes a Save As target the path that later Save calls reuse.
            FilePath = file_path;
            ProjectHistory.Get().AddItem(file_path);
            // A save also captures direct edits, so both flags are cleared and the current command
            // ID becomes the new clean point.
            irrevocable_data_changed_ = false;
            DataChanged = false;
            saved_data_id_ = command_manager_.CurrentCommandID;
            return true;
        }

        //保存歌声音轨到到指定文件
        public bool SaveJsonFile(SortedList<string, SortedList<double, double>> tones)
        {
            Microsoft.Win32.SaveFileDialog save_file_dialog = new Microsoft.Win32.SaveFileDialog();
            save_file_dialog.Filter = "K Studio Json Files (*.json)|*.json|All Files (*.*)|*.*";
            save_file_dialog.FilterIndex = 1;
            // An export only: writes the current data together with the supplied tone lists, and
            // leaves FilePath, history and the dirty state untouched.
            if (save_file_dialog.ShowDialog() == true)
            {
                return CommandDataSerialize.SaveTracksWithTone( command_manager_.CurrentData,
                    save_file_dialog.FileName, tones);
            }
            return false;
        }

        public CommandData GetCommandData()
        {
            return command_manager_.CurrentData;
        }

        public long GetCurrentCommandID()
        {
            return command_manager_.CurrentCommandID;
        }

        public SingerTrackList SingerTracks
        {
            get
            {
                // Track, tempo and accompaniment accessors read command_manager_.CurrentData on
                // each call, so they follow undo, redo and the manager replacement in NewProject.
                return command_manager_.CurrentData.SingerTracks;
            }
        }

        public MIDITrackList MIDITracks
        {
            get
            {
                return command_manager_.CurrentData.MIDITracks;
            }
        }

        public IEnumerable<BaseTrackInfo> AllTracks
        {
            get
            {
                return command_manager_.CurrentData.AllTracks;
            }
        }

        public IEnumerable<BaseTrackInfo> AllTracksSorted
        {
            get
            {
                return command_manager_.CurrentData.AllTracksSorted;
            }
        }

        public ProjectSetting Setting
        {
            get;
            // Replaced only through SetProjectSetting, which raises SettingsChangedEvent.
            private set;
        }

        public bool IsSingerTracksBeatItemsEmpty
        {
            get
            {
                // True when no singer track holds a note, including when there are no singer
                // tracks at all.
                foreach (SingerTrack track in SingerTracks)
                {
                    if (track.Items.Count > 0)
                    {
                        return false;
                    }
                }
                return true;
            }
        }

        public bool IsMIDITracksBeatItemsEmpty
        {
            get
            {
                foreach (MIDITrack track in MIDITracks)
                {
                    if (track.Items.Count > 0)
                    {
                        return false;
                    }
                }
                return true;
            }
        }

        public bool IsBeatItemsEmpty
        {
            get
            {
                // The two checks above combined: true only when neither singer nor MIDI tracks
                // hold any note.
                foreach (SingerTrack track in SingerTracks)
                {
                    if (track.Items.Count > 0)
                    {
                        return false;
                    }
                }
                foreach (MIDITrack track in MIDITracks)
                {
                    if (track.Items.Count > 0)
                    {
                        return false;
                    }
                }
                return true;
            }
        }

        public TempoMap TempoMap
        {
            get
            {
                return command_manager_.CurrentData.TempoMap;
            }
        }

        public AccompanimentList Accompaniments
        {
            get
            {
                return command_manager_.CurrentData.Accompaniments;
            }
        }

        public void Undo()
        {
            // Goes through the manager, whose DataChanged event lands in OnDataChanged; returning
            // to the saved command ID clears the dirty state unless an irrevocable change was
            // made.
            command_manager_.Undo();
        }

        public void Redo()
        {
            command_manager_.Redo();
        }

        public int GetMaxSortIndx()
        {
            // Starts at 0, so with no tracks, or only indexes of 0 or below, the result is 0.
            int max_index = 0;
            foreach(var track in AllTracks)
            {
                if (max_index<track.SortIndex)
                {
                    max_index = track.SortIndex;
                }
            }
            return max_index;
        }

        //创建音符
        public BeatItem CreateBeatItem()
        {
            BeatItem item = new BeatItem();
            // Each call takes the next ID from the project-wide counter, so IDs stay unique across
            // tracks. Velocity 127 is the MIDI maximum.
            item.ID = ++max_item_id_;
            item.Lyric = "啦";
            item.PreTime = 0; //无效
            item.PostTime = 0; //无效
            item.Style = BeatItem.style.none;
            item.Velocity = 127;
            return item;
        }

        //清除重叠音符
        private List<BeatItem> ClearOverlapped(List<BeatItem> list)
        {
            // Lists with fewer than two notes cannot overlap and are returned unsorted. Otherwise
            // the list is sorted in place by start tick, and a note is kept only if it starts at
            // or after the end of the last kept note, so the earlier note always wins; the same
            // list instance is returned.
            if (list.Count < 2)
            {
                return list;
            }
            list.Sort((BeatItem a, BeatItem b) => (int)(a.StartTick - b.StartTick)); //按照tick排序
            // Example with (start, duration) notes (0, 480), (240, 480), (480, 240): the edge is
            // 480, the note at 240 is removed, the note at 480 is kept because 480 is not below
            // 480, and the edge moves to 720.
            long edgeOfPrevious = list[0].StartTick + list[0].Duration;
            int i = 1;
            while (i < list.Count)
            {
                long startTickCurrent = list[i].StartTick;
                if (startTickCurrent < edgeOfPrevious) //音符重叠，去除重叠音符
                {
                    // No increment after a removal: the next note slides into index i and is
                    // tested against the same edge.
                    list.RemoveAt(i);
                }
                else  //不重叠，继续向后排查
                {
                    edgeOfPrevious = startTickCurrent + list[i].Duration;
                    i++;
                }
            }
            return list;
        }

        //导入MIDI
        public bool ImportMidi()
        {
            Microsoft.Win32.OpenFileDialog open_file_dialog = new Microsoft.Win32.OpenFileDialog();
            open_file_dialog.Filter = "MIDI Files (*.mid)|*.mid|All Files (*.*)|*.*";
            open_file_dialog.FilterIndex = 1;
            if (open_file_dialog.ShowDialog() == true)
            {
                return ImportMidi(open_file_dialog.FileName);
            }
            return false;
        }

        public bool ImportMidi(string path)
        {
            // Adds one new MIDI track per MIDI channel that carries notes, merging notes from
            // every track chunk by channel rather than by chunk. Any exception is logged and
            // returns false.
            if (string.IsNullOrEmpty(path))
            {
                return false;
            }
            try
            {
                Logger.Info("加载MIDI:{}", path);
                MidiFile midi_file = MidiPlayer.CreateMidiFile(path);
                if (midi_file == null || midi_file.Chunks.Count <= 0)
                {
                    return false;
                }
                // A file whose time division is not ticks per quarter note fails this cast and
                // ends in the catch below.
                var ticks_per_quarter_note = ((TicksPerQuarterNoteTimeDivision)midi_file.TimeDivision).TicksPerQuarterNote;
                //获取所有Track片段
                IEnumerable<TrackChunk> tracks = midi_file.Chunks.OfType<TrackChunk>();
                SortedList<byte, List<BeatItem>> items = new SortedList<byte, List<BeatItem>>();
                SortedList<byte, SortedList<byte, List<Point>>> control_map = new SortedList<byte, SortedList<byte, List<Point>>>();
                // The file's own tempo map is used to turn file ticks into real time.
                TempoMap tempo_map = TempoMapManagingUtilities.ManageTempoMap(midi_file).TempoMap;
                foreach (var track in tracks)
                {
                    //获取所有Notes
                    foreach (var note in track.ManageNotes().Notes)
                    {
                        var item = CreateBeatItem();
                        // Each time goes from file ticks to real time through the file's tempo
                        // map, then back to ticks through the project's current TempoMap, so notes
                        // keep their playing time in seconds. For example, a note one quarter into
                        // a 120 BPM file sits at 0.5 s, which in a 60 BPM project at 480 per
                        // quarter becomes tick 240.
                        var start_tick = TimeConverter.ConvertTo<MidiTimeSpan>(TimeConverter.ConvertTo<MetricTimeSpan>(note.Time, tempo_map), TempoMap).TimeSpan;
                        var end_tick = TimeConverter.ConvertTo<MidiTimeSpan>(TimeConverter.ConvertTo<MetricTimeSpan>(note.Time + note.Length, tempo_map), TempoMap).TimeSpan;
                        item.StartTick = start_tick;
                        // Duration is the difference of the converted end and start, so tempo
                        // changes inside a note are taken into account.
                        item.Duration = (int)(end_tick - start_tick);
                        item.Track = BeatItem.NoteNumberToTrack((byte)note.NoteNumber);
                        // Notes are grouped by MIDI channel; a channel seen for the first time
                        // gets a new list.
                        if (items.ContainsKey((byte)note.Channel) == false)
                        {
                            items[(byte)note.Channel] = new List<BeatItem>();
                        }
                        item.Velocity = (byte)note.Velocity;
                        items[(byte)note.Channel].Add(item);
                    }
                    //获取所有control_change
                    foreach (var control in track.GetTimedEvents())
                    {
                        if (control.Event.EventType == MidiEventType.ControlChange)
                        {
                            ControlChangeEvent midi_controler = control.Event as ControlChangeEvent;
                            if (midi_controler != null)
                            {
                                if (control_map.ContainsKey((byte)midi_controler.Channel) == false)
                                {
                                    control_map[(byte)midi_controler.Channel] = new SortedList<byte, List<Point>>();
                                }
                                // Control-change times get the same file-to-project conversion as
                                // notes. Each point pairs that tick with the value mapped by
                                // VolumeMap.MIDIValueToY, grouped first by channel and then by
                                // controller number.
                                var start_tick = TimeConverter.ConvertTo<MidiTimeSpan>(TimeConverter.ConvertTo<MetricTimeSpan>(control.Time, tempo_map), TempoMap);
                                if (control_map[(byte)midi_controler.Channel].ContainsKey((byte)midi_controler.ControlNumber) == false)
                                {
                                    control_map[(byte)midi_controler.Channel][(byte)midi_controler.ControlNumber] = new List<Point>();
                                }
                                control_map[(byte)midi_controler.Channel][(byte)midi_controler.ControlNumber].Add(
                                    new Point(start_tick.TimeSpan, VolumeMap.MIDIValueToY(midi_controler.ControlValue)));
                            }
                        }
                    }
                }
                // A file with controller data but no notes imports nothing.
                if (items.Count <= 0)
                {
                    return false; // 无音符
                }

                //查找通道冲突
                bool overrided = false;
                // A lazy query over every chunk; for each channel below it yields the program
                // number of the first program change on that channel, or 0 when there is none.
                var program_changes = midi_file.GetTrackChunks().Select(c => c.Events).Where(e => e != null).SelectMany(e =>e).Where(midiEvent => midiEvent != null && midiEvent.EventType == MidiEventType.ProgramChange);
                List<MIDITrack> midi_tracks = new List<MIDITrack>();
                foreach (var channel in items)
                {
                    if (channel.Value.Count > 0)
                    {
                        // A channel already used by a project track is dropped entirely rather
                        // than merged; overrided records this so the user is told once.
                        if (HasMIDIChannel(channel.Key) == false)
                        {
                            KeyboardSettings keyboard = new KeyboardSettings();
                            // Channel 9 is the General MIDI percussion channel, so it gets
                            // beat-style keys and the percussion name.
                            if (channel.Key == 9)
                            {
                                keyboard.KeyType = KeyTypeMode.Beat;
                            }
                            midi_tracks.Add(new MIDITrack(channel.Value,
                            keyboard,
                            CreateTrackID(),
                            channel.Key == 9 ? "打击乐" : string.Format("MIDI({0})", channel.Key),
                            0,
                            (byte)(from e in program_changes where (((ProgramChangeEvent)e).Channel == channel.Key) select ((ProgramChangeEvent)e).ProgramNumber).FirstOrDefault<SevenBitNumber>(),
                            channel.Key,
                            control_map.ContainsKey(channel.Key) ? new ControlMap(control_map[channel.Key]) : new ControlMap()));
                        }
                        else
                        {
                            overrided = true;
                        }
                    }
                }
                // All new tracks go in through one command call, even when the list is empty
                // because every channel clashed; the method still returns true in that case.
                command_manager_.AddMIDITracks(midi_tracks);

                if (overrided == true)
                {
                    KMessageBox.Show("已丢弃通道冲突的MIDI音轨！", "歌叽歌叽", KMessageBox.Button.OK);
                }

                if (ImportedMIDIIEvent != null)
                {
                    ImportedMIDIIEvent(path);
                }
                return true;
            }
            catch (Exception ex)
            {
                Logger.Error(ex);
                return false;
            }
        }

        /// <summary>
        /// Unlike ImportMidi, this replaces the notes of one existing track, chosen by track_id,
        /// with the notes of a single track chunk, and also replaces the project tempo map with the
        /// file's. Ticks are rescaled by ratio rather than through real time.
        /// </summary>
        public bool LoadMidi(string track_id)
        {
            // 加载MIDI
            Microsoft.Win32.OpenFileDialog open_file_dialog = new Microsoft.Win32.OpenFileDialog();
            open_file_dialog.Filter = "MIDI Files (*.mid)|*.mid|All Files (*.*)|*.*";
            open_file_dialog.FilterIndex = 1;
            if (open_file_dialog.ShowDialog() == true)
            {
                try
                {
                    Logger.Info("加载MIDI:{}", open_file_dialog.FileName);
                    MidiFile midi_file = MidiPlayer.CreateMidiFile(open_file_dialog.FileName);
                    if (midi_file == null || midi_file.Chunks.Count <= 0)
                    {
                        return false;
                    }
                    long ticks_per_quarter_note = ((TicksPerQuarterNoteTimeDivision)midi_file.TimeDivision).TicksPerQuarterNote;
                    //获取所有Track片段
                    IEnumerable<TrackChunk> tracks = midi_file.Chunks.OfType<TrackChunk>();
                    List<KeyValuePair<string, List<BeatItem>>> items = new List<KeyValuePair<string, List<BeatItem>>>();
                    foreach (var track in tracks)
                    {
                        // The last sequence-name event of a chunk wins. A chunk without one keeps
                        // the default name, while a null name excludes the chunk from the choice.
                        string track_name = "undefine";
                        foreach (var evt in track.Events)
                        {
                            if (evt.EventType == MidiEventType.SequenceTrackName)
                            {
                                track_name = (evt as SequenceTrackNameEvent)?.Text;
                            }
                        }
                        List<BeatItem> track_items = new List<BeatItem>();
                        //获取所有Notes
                        foreach (var note in track.ManageNotes().Notes)
                        {
                            var item = CreateBeatItem();
                            // Rescales by resolution ratio: with 96 ticks per quarter in the file,
                            // a note at tick 96 lands at 96 * 480 / 96 = 480. Multiplying first
                            // keeps precision, and integer division drops any remainder.
                            item.StartTick = note.Time * TicksPerQuarterNote / ticks_per_quarter_note;
                            item.Duration = (int)(note.Length * TicksPerQuarterNote / ticks_per_quarter_note);
                            item.Track = BeatItem.NoteNumberToTrack((byte)note.NoteNumber);
                            item.Velocity = (byte)note.Velocity;
                            track_items.Add(item);
                        }
                        if (track_name != null && track_items.Count > 0)
                        {
                            items.Add(new KeyValuePair<string, List<BeatItem>>(track_name, track_items));
                        }
                    }
                    if (items.Count <= 0)
                    {
                        return false;
                    }

                    // With only one chunk that has notes, no dialog is shown. With several, the
                    // user picks one, and closing without a valid choice aborts before anything
                    // changes.
                    int seleted_num = 0;
                    if (items.Count > 1)
                    {
                        var track_select = new MIDITrackSelectForm(items);
                        track_select.Owner = Application.Current.MainWindow;
                        track_select.ShowDialog();
                        if (track_select.SelectedNum < 0 || track_select.SelectedNum >= items.Count)
                        {
                            return false;
                        }
                        seleted_num = track_select.SelectedNum;
                    }
                    TempoMap tempo_map = TempoMapManagingUtilities.ManageTempoMap(midi_file).TempoMap;
                    // Rebuilds the file's tempo and time-signature changes on a 480-per-quarter
                    // map with the same ratio, so they line up with the rescaled notes.
                    var tempo_manager = new TempoMapManager(new TicksPerQuarterNoteTimeDivision(TicksPerQuarterNote));
                    foreach (var change in tempo_map.GetTempoChanges())
                    {
                        tempo_manager.SetTempo(change.Time * TicksPerQuarterNote / ticks_per_quarter_note, change.Value);
                    }
                    foreach (var change in tempo_map.GetTimeSignatureChanges())
                    {
                        tempo_manager.SetTimeSignature(change.Time * TicksPerQuarterNote / ticks_per_quarter_note, change.Value);
                    }
                    // Notes and tempo are replaced together in one command; listeners then receive
                    // the file name, the chosen notes and the new tempo map.
                    command_manager_.ResetItems(track_id, items[seleted_num].Value, tempo_manager.TempoMap);
                    if (LoadedMIDIEvent != null)
                    {
                        LoadedMIDIEvent(track_id, open_file_dialog.FileName, items[seleted_num].Value, tempo_manager.TempoMap);
                    }
                    return true;
                }
                catch (Exception ex)
                {
                    Logger.Error(ex);
                    return false;
                }
            }
            return false;
        }

        //添加歌轨
        public void AddSingerTrack(SingerTrack track)
        {
            command_manager_.AddSingerTrack(track);
        }

        //添加MIDI音轨
        public void AddMIDITrack(MIDITrack track)
        {
            var tracks = new List<MIDITrack>();
            tracks.Add(track);
            command_manager_.AddMIDITracks(tracks);
        }

        //重置歌声轨道音符
        public bool ResetSingerItems(string track_id, List<BeatItem> item_list,
            SortedList<double, double> modifys, SortedList<double, double> modify_ranges)
        {
            // Every incoming item gets a new ID from the project counter, and the caller's own
            // item objects are changed. IDs copied from another track therefore cannot collide
            // with existing ones.
            List<BeatItem> list = new List<BeatItem>();
            for (int i = 0; i < item_list.Count;++i)
            {
                var item = item_list[i];
                item.ID = ++max_item_id_; //重新分配ID
                list.Add(item);
            }
            return command_manager_.ResetSingerItems(track_id, list,modifys, modify_ranges);
        }

        public BaseTrackInfo GetTrack(string id)
        {
            // Returns null when there is no current data; otherwise the lookup is left to
            // CommandData.
            var cmd = GetCommandData();
            if (cmd == null)
            {
                return null;
            }
            return cmd.GetTrack(id);
        }
        public bool IsPercussionMIDITrack(string id)
        {
            var cmd = GetCommandData();
            if (cmd == null)
            {
                return false;
            }
            return cmd.IsPercussionMIDITrack(id);
        }
        //启动组合命令
        public void BeginCombinationCommands()
        {
            command_manager_.BeginCombinationCommands();
        }

        //停止组合命令
        public void EndCombinationCommands()
        {
            command_manager_.EndCombinationCommands();
        }

        //设置MIDI轨道指令
        public void SetTrackProgram(string track_id, int bank, byte program)
        {
            command_manager_.SetMIDITrackProgram(track_id, bank, program);
        }

        //设置歌轨
        public void SetTrackInfo(string track_id, string singer_name, SingerInfo singer_info)
        {
            command_manager_.SetTrackInfo(track_id, singer_name, singer_info);
        }

        //移除歌轨
        public void RemoveSingerTrack(string track_id)
        {
            command_manager_.RemoveSingerTrack(track_id);
        }

        //移除MIDI音轨
        public void RemoveMIDITrack(string track_id)
        {
            command_manager_.RemoveMIDITrack(track_id);
        }

        //添加音符
        public void AddBeatItem(string track_id, BeatItem item)
        {
            command_manager_.AddBeatItem(track_id, item);
        }

        public void AddBeatItems(string track_id, List<BeatItem> items)
        {
            command_manager_.AddBeatItems(track_id, items);
        }

        //移除音符
        public void RemoveBeatItem(string track_id, int id)
        {
            command_manager_.RemoveBeatItem(track_id, id);
        }

        public void RemoveBeatItems(string track_id, List<int> ids)
        {
            command_manager_.RemoveBeatItems(track_id, ids);
        }

        //修改音符
        public void ModifyItem(string track_id, BeatItem item)
        {
            command_manager_.ModifyItem(track_id, item);
        }

        public void ModifyItems(string track_id, List<BeatItem> items)
        {
            command_manager_.ModifyItems(track_id, items);
        }

        public void SetTonePonits(string track_id,
                                          SortedList<double, double> modifys,
                                          SortedList<double, double> modify_ranges)
        {
            command_manager_.SetTonePonits(track_id, modifys, modify_ranges);
        }

        public void SetTempoMap(TempoMap tempo_map)
        {
            command_manager_.SetTempoMap(tempo_map);
        }

        //设置项目设置
        public void SetProjectSetting(ProjectSetting setting)
        {
            // Compared by reference, so passing the same object again after editing it raises
            // nothing. Any other object, even with equal values, counts as a change and marks the
            // project dirty in a way undo does not reverse.
            if (Setting != setting)
            {
                Setting = setting;
                OnSettingsChanged();
            }
        }

        //设置MIDI轨道音控
        public void SetControlMap(string track_id, ControlMap control_map)
        {
            command_manager_.SetControlMap(track_id, control_map);
        }

        //设置音量轨道音控
        public void SetVolumeMap(string track_id, VolumeMap volume_map)
        {
            command_manager_.SetVolumeMap(track_id, volume_map);
        }

        //设置伴奏轨道偏移
        public void SetAccompanimentOffset(string track_id, TimeSpan offset)
        {
            command_manager_.SetAccompanimentOffset(track_id, offset);
        }

        //获取伴奏轨道偏移
        public TimeSpan GetAccompanimentOffset(string track_id)
        {
            // The first matching accompaniment wins; an unknown ID gives a zero offset rather than
            // an error.
            foreach (AccompanimentInfo track_info in Accompaniments)
            {
                if (track_info.TrackID == track_id)
                {
                    return track_info.Offset;
                }
            }
            return new TimeSpan();
        }

        //获取音频效果器
        public string GetEQ(string track_id)
        {
            // Searches every kind of track; an unknown ID gives an empty string.
            foreach (BaseTrackInfo track_info in AllTracks)
            {
                if (track_info.TrackID == track_id)
                {
                    return track_info.EQProgram;
                }
            }
            return string.Empty;
        }

        //设置钢琴窗口
        public void SetKeyboard(string track_id, KeyboardSettings keyboard)
        {
            command_manager_.SetKeyboard(track_id, keyboard);
        }

        //设置音频效果器
        public void SetEQ(string track_id, string eq_program)
        {
            // Writes the EQ straight onto the track object, outside the command manager, so the
            // change is not in the undo history and is tracked through the irrevocable flag.
            // Nothing happens when the value is unchanged or the ID is unknown.
            foreach (BaseTrackInfo track_info in AllTracks)
            {
                if (track_info.TrackID == track_id)
                {
                    if (track_info.EQProgram != eq_program)
                    {
                        track_info.EQProgram = eq_program;
                        OnIrrevocableDataChanged();
                        if (TrackEQChangedEvent != null)
                        {
                            TrackEQChangedEvent(track_id, eq_program);
                        }
                    }
                    return;
                }
            }
        }

        //获取轨道音量
        public StereoVolume GetMasterVolume(string track_id)
        {
            // An unknown ID reports full volume.
            foreach (BaseTrackInfo track_info in AllTracks)
            {
                if (track_info.TrackID == track_id)
                {
                    return track_info.MasterVolume;
                }
            }
            return StereoVolume.Max;
        }

        //Solo
        public void Solo(string track_id, bool solo)
        {
            // With solo true, every track except track_id is muted and track_id itself is unmuted;
            // with solo false, every track is unmuted. Only tracks whose volume actually changes
            // get an event, and the project is marked dirty once at the end if any did.
            bool change = false;
            foreach (BaseTrackInfo track_info in AllTracks)
            {
                StereoVolume new_volume = track_info.MasterVolume;
                new_volume.Mute = solo && track_info.TrackID != track_id;
                if (track_info.MasterVolume.Equals(new_volume) == false)
                {
                    change = true;
                    track_info.MasterVolume = new_volume;
                    if (TrackVolumeChangedEvent != null)
                    {
                        TrackVolumeChangedEvent(track_info.TrackID, new_volume);
                    }
                }
            }
            if (change)
            {
                OnIrrevocableDataChanged();
            }
        }

        //取消所有Mute
        public void UnmuteAllTrack()
        {
            // Same pattern as Solo with mute forced off everywhere; with nothing muted, no event
            // fires and the dirty state is untouched.
            bool change = false;
            foreach (BaseTrackInfo track_info in AllTracks)
            {
                var new_volume = track_info.MasterVolume;
                new_volume.Mute = false;
                if (track_info.MasterVolume.Equals(new_volume) == false)
                {
                    change = true;
                    track_info.MasterVolume = new_volume;
                    if (TrackVolumeChangedEvent != null)
                    {
                        TrackVolumeChangedEvent(track_info.TrackID, new_volume);
                    }
                }
            }
            if (change)
            {
                OnIrrevocableDataChanged();
            }
        }

        //当前Solo轨道
        public bool IsSolo(string track_id)
        {
            // True only when every other track is muted and track_id is not. For example, with
            // three tracks and only B unmuted, IsSolo(B) is true and IsSolo(A) is false. With no
            // tracks the result is true, and an unknown ID counts as solo only when every track is
            // muted.
            foreach (BaseTrackInfo track_info in AllTracks)
            {
                if (track_info.MasterVolume.Mute != (track_info.TrackID != track_id))
                {
                    return false;
                }
            }
            return true;
        }

        //设置轨道音量
        public void SetMasterVolume(string track_id, StereoVolume volume)
        {
            // Same direct-write pattern as SetEQ: the first track with the ID is updated only when
            // the volume differs, then marked as an irrevocable change before listeners are told.
            foreach (BaseTrackInfo track_info in AllTracks)
            {
                if (track_info.TrackID == track_id)
                {
                    if (track_info.MasterVolume.Equals(volume) == false)
                    {
                        track_info.MasterVolume = volume;
                        OnIrrevocableDataChanged();
                        if (TrackVolumeChangedEvent != null)
                        {
                            TrackVolumeChangedEvent(track_id, volume);
                        }
                    }
                    return;
                }
            }
        }

        //Bar插入
        public void InsertBarSlice(long start_tick, long num_bar)
        {
            TempoMap tempo_map = TempoMap;
            // Bar length comes from the time signature in force just before start_tick, so
            // inserting exactly at a signature change uses the preceding bar's length; at tick 0
            // the signature at 0 is used.
            TimeSignature time_sign = tempo_map.GetTimeSignatureAtTime(new MidiTimeSpan(start_tick > 0 ? start_tick - 1 : 0));
            // Four quarters, that is ticks per whole note: 1920 at 480 per quarter. In 3/4 one bar
            // is 1920 * 3 / 4 = 1440 ticks, so two bars insert 2880.
            int tick_of_quarter = (tempo_map.TimeDivision as TicksPerQuarterNoteTimeDivision).TicksPerQuarterNote * 4;
            // Multiplying before dividing keeps bars such as 6/8 exact: 1 * 1920 * 6 / 8 = 1440.
            long duration = num_bar * tick_of_quarter * time_sign.Numerator / time_sign.Denominator;
            InsertSlice(start_tick, duration);
        }

        //Bar删除
        public void DeleteBarSlice(long start_tick, long num_bar)
        {
            TempoMap tempo_map = TempoMap;
            // Same bar-length rule as InsertBarSlice, then that many ticks are removed starting at
            // start_tick.
            TimeSignature time_sign = tempo_map.GetTimeSignatureAtTime(new MidiTimeSpan(start_tick > 0 ? start_tick - 1 : 0));
            int tick_of_quarter = (tempo_map.TimeDivision as TicksPerQuarterNoteTimeDivision).TicksPerQuarterNote * 4;
            long duration = num_bar * tick_of_quarter * time_sign.Numerator / time_sign.Denominator;
            DeleteSlice(start_tick, duration);
        }

        public void InsertSlice(long start,long duration)
        {
            // Takes raw tick counts in project resolution; the shifting itself is done by the
            // command manager.
            command_manager_.InsertSlice(start, duration);
        }

        public void DeleteSlice(long start, long duration)
        {
            command_manager_.DeleteSlice(start, duration);
        }

        private void OnIrrevocableDataChanged()
        {
            // Marks a change that undo does not reverse; DataChanged stays true until SaveFile or
            // NewProject clears the flag.
            irrevocable_data_changed_ = true;
            DataChanged = true;
        }

        private void OnSettingsChanged()
        {
            // Listeners receive the new settings before the project is marked dirty.
            SettingsChangedEvent?.Invoke(Setting);
            OnIrrevocableDataChanged();
        }



        public TimeSpan GetAccompanimentDuration(string path)
        {
            TimeSpan duration = TimeSpan.Zero;
            // Cached durations are returned first, so a file changed on disk keeps its first
            // measured length while its path stays in the map.
            if (AcompanimentDurationMap.TryGetValue(path, out duration))
            {
                return duration;
            }
            // A .mid extension, matched without regard to case, is measured as the playback length
            // of the MIDI file. Anything else is opened as audio and accepted only with one or two
            // channels; zero means unreadable or unsupported.
            if (path.ToLower().EndsWith(".mid"))
            {
                MidiFile midi_file = MidiPlayer.CreateMidiFile(path);
                if (midi_file == null)
                {
                    return TimeSpan.Zero;
                }
                Playback playback = midi_file.GetPlayback();
                if (playback == null)
                {
                    return TimeSpan.Zero;
                }
                return (TimeSpan)playback.GetDuration<MetricTimeSpan>();
            }
            // Only the audio branch is guarded: failures there are logged and give zero, while
            // errors from reading a MIDI file reach the caller.
            try
            {
                using (var reader = new NAudio.Wave.AudioFileReader(path))
                {
                    if (reader == null || (reader.WaveFormat.Channels != 1 && reader.WaveFormat.Channels != 2))
                    {
                        return TimeSpan.Zero;
                    }
                    return reader.TotalTime;
                }
            }
            catch (Exception ex)
            {
                Logger.Error(ex);
            }
            return TimeSpan.Zero;
        }

        // 事件处理
        private void OnDataChanged(CommandData pre, CommandData current, CommandChange change)
        {
            // Dirty when an irrevocable edit happened, when no clean point is recorded (-1), or
            // when the current command ID differs from the saved one. For example, save at ID 12
            // and edit to reach 13; if undo brings CurrentCommandID back to 12, the project is
            // clean again.
            DataChanged = irrevocable_data_changed_ || (saved_data_id_ < 0 || saved_data_id_ != command_manager_.CurrentCommandID);
            // Durations are rebuilt only when accompaniments changed. The new map holds exactly
            // the current paths and reuses cached values through GetAccompanimentDuration before
            // the old map is swapped out.
            if (change != null && change.AccompanimentChanged == true)
            {
                var map = new SortedList<string, TimeSpan>();
                foreach (var accompaniment in current.Accompaniments)
                {
                    map[accompaniment.Path] = GetAccompanimentDuration(accompaniment.Path);
                }
                AcompanimentDurationMap = map;
            }
            // A null change is passed on as CommandAllChanged, so listeners never receive a null
            // change.
            DataChangedEvent?.Invoke(pre, current, change != null ? change : new CommandAllChanged());
        }
    }
}
