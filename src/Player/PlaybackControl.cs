/*
 * Coordinates playback of one music score through a single shared instance: it builds a set of
 * players, drives them from one MidiClock and handles looping, seeking, live MIDI keyboard input
 * and export mixing. Piano-mode singer tracks, the combined MIDI tracks and .mid accompaniments
 * each get a MIDI player, while rendered singer WAVs and audio accompaniments are mixed into one
 * MixerFile played by an AudioPlayback. Players are built on demand by Reset() when Play or Seek
 * runs, and Clear discards them whenever a setting or structural score change makes them stale, so
 * the next Play or Seek rebuilds them from the current File. Clock ticks and MIDI input arrive on
 * other threads and are marshalled to the dispatcher captured at construction before they touch
 * state or raise events. The export methods gather the same sources, render MIDI to WAV and mix
 * them with AudioFileMixer, either behind a modal progress dialog or on a background task.
 */
using NLog;
using Melanchall.DryWetMidi.Common;
using Melanchall.DryWetMidi.Devices;
using Melanchall.DryWetMidi.Core;
using Melanchall.DryWetMidi.Interaction;
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Threading;

namespace dalroren.Player
{
    public class PlaybackControl : IDisposable, INotifyPropertyChanged
    {
        static readonly NLog.Logger Logger = NLog.LogManager.GetCurrentClassLogger();
        /// <summary>
        /// Fixed key in players_ for the AudioPlayback that plays the mixed MixerFile; it shares
        /// the key space with singer and accompaniment track IDs.
        /// </summary>
        static readonly string mixer_file_player_id = "mixer_file_player";
        /// <summary>
        /// Fixed key in players_ for the one MidiPlayer that plays all of File.MIDITracks together.
        /// </summary>
        static readonly string midi_tracks_player_id = "midi_tracks_player";
        /// <summary>
        /// Same object that players_ holds under midi_tracks_player_id, kept separately so
        /// ResetMIDITrack can dispose and replace it without rebuilding the other players.
        /// </summary>
        MidiPlayer midi_track_player_ = null;
        /// <summary>
        /// MixerFile behind the AudioPlayback; volume, EQ, offset and volume-map changes for mixed
        /// tracks are applied to it directly, and Clear disposes it.
        /// </summary>
        MixerFile audio_file_ = null;
        MusicScoreFile file_ = null;
        /// <summary>
        /// Null only after Clear(true); the Reset overload recreates it with the same 40 ms
        /// interval and handler.
        /// </summary>
        MidiClock Clock;
        bool playing_;
        bool is_midi_input_mode_;
        bool loop_ = false;
        /// <summary>
        /// A null loop bound means the start of the score (begin) or Duration (end) wherever a
        /// range is computed.
        /// </summary>
        TimeSpan? loop_begin_ = null;
        TimeSpan? loop_end_ = null;
        bool is_piano_ = false;
        /// <summary>
        /// Captured in the constructor, so it is the dispatcher of whichever thread first touches
        /// the class and runs the static _instance initializer; all tick and MIDI-input work is
        /// marshalled here.
        /// </summary>
        Dispatcher dispatcher_;

        /// <summary>
        /// Returns the mixed-audio player, or null when none is open or the stored player is not an
        /// AudioPlayback.
        /// </summary>
        AudioPlayback GetMixFilePlayer()
        {
            try
            {
                if (!players_.ContainsKey(mixer_file_player_id))
                {
                    return null;
                }

                return players_[mixer_file_player_id] as AudioPlayback;
            }catch (KeyNotFoundException e)
            {
                Logger.Error(e);
                return null;
            }
        }
        /// <summary>
        /// Raised on the dispatcher thread from OnMediaInputEventReceived, only while playing in
        /// MIDI input mode.
        /// </summary>
        public event EventHandler<MIDIInputEvent> MIDIInputEventReceived;

        /// <summary>
        /// Returns the score data to play, cut to the loop range widened so that no singer item is
        /// split at a boundary; the out values are the widened range in metric time, or both zero
        /// when the full data is returned.
        /// </summary>
        public CommandData GetPlayRangeCommandData(
            out TimeSpan range_start, out TimeSpan range_end)
        {
            range_start = TimeSpan.Zero;
            range_end = TimeSpan.Zero;
            var command_data = File.GetCommandData();

            // 如果没有循环开关，或者没有循环范围，或者循环范围完全不明确，则返回完整数据。
            if (!Loop
                || !LoopBegin.HasValue
                || !LoopEnd.HasValue
                || LoopEnd <= LoopBegin)
            {
                return command_data;
            }
            // LoopBegin and LoopEnd are metric times; the tempo map turns them into ticks so they
            // can be compared with item StartTick and Duration.
            var loop_begin = TimeConverter.ConvertFrom((MetricTimeSpan)LoopBegin.Value, command_data.TempoMap);
            var loop_end = TimeConverter.ConvertFrom((MetricTimeSpan)LoopEnd.Value, command_data.TempoMap);
            long actual_loop_begin = loop_begin;
            long actual_loop_end = loop_end;
            // Only singer items widen the range. Example: loop 1000–2000 ticks and an item at 900
            // lasting 300 overlaps (1200 > 1000 and 900 < 2000), so the begin moves to 900; an
            // item at 1900 lasting 400 moves the end to 2300.
            foreach (var track in command_data.SingerTracks)
            {
                foreach (var item in track.Items)
                {
                    if (item.StartTick + item.Duration > loop_begin && item.StartTick < loop_end)
                    {
                        if (actual_loop_begin > item.StartTick)
                        {
                            actual_loop_begin = item.StartTick;
                        }
                        if (actual_loop_end < item.StartTick + item.Duration)
                        {
                            actual_loop_end = item.StartTick + item.Duration;
                        }
                    }
                }
            }

            // Converts the widened tick range back to metric time so the caller knows where the
            // cut data starts and ends.
            range_start = (MetricTimeSpan)TimeConverter.ConvertTo(actual_loop_begin, TimeSpanType.Metric, command_data.TempoMap);
            range_end = (MetricTimeSpan)TimeConverter.ConvertTo(actual_loop_end, TimeSpanType.Metric, command_data.TempoMap);

            return CatUtilities.Cut(command_data, actual_loop_begin, actual_loop_end);
        }

        /// <summary>
        /// Setting true subscribes to the MidiInput device and starts listening; setting false
        /// undoes both. Assigning the current value does nothing, so the handler is never
        /// subscribed twice.
        /// </summary>
        public bool IsMidiInputMode
        {
            get { return is_midi_input_mode_; }
            set
            {
                if (is_midi_input_mode_ != value)
                {
                    is_midi_input_mode_ = value;
                    // Re set track state
                    ResetMIDITrackState();

                    MidiInput input = MidiInput.Get();

                    if (value == true)
                    {
                        input.EventReceived += OnMediaInputEventReceived;
                        input.StartEventsListening();
                    } else
                    {
                        input.EventReceived -= OnMediaInputEventReceived;
                        input.StopEventsListening();
                    }
                }
            }
        }
        /// <summary>
        /// When true, Reset opens singer tracks as MIDI players instead of their rendered WAVs; a
        /// change discards the open players so the next Play or Seek rebuilds them in the new mode.
        /// </summary>
        public bool IsPiano
        {
            get { return is_piano_; }
            set
            {
                if(is_piano_ != value)
                {
                    is_piano_ = value;
                    Clear(false);
                    PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(IsPiano)));
                }
            }
        }

        /// <summary>
        /// Moves the four change subscriptions from the previous file to the new one; null detaches
        /// without attaching.
        /// </summary>
        public MusicScoreFile File
        {
            get { return file_; }
            set
            {
                if (file_ != null)
                {
                    file_.DataChangedEvent -= OnDataChanged;
                    file_.TrackVolumeChangedEvent -= OnTrackVolumeChanged;
                    file_.TrackEQChangedEvent -= OnTrackEQChanged;
                    file_.SettingsChangedEvent -= OnProjectSetting;
                }
                file_ = value;
                if (file_ != null)
                {
                    file_.DataChangedEvent += OnDataChanged;
                    file_.TrackVolumeChangedEvent += OnTrackVolumeChanged;
                    file_.TrackEQChangedEvent += OnTrackEQChanged;
                    file_.SettingsChangedEvent += OnProjectSetting;
                }
            }
        }
        /// <summary>
        /// True in MIDI input mode, when players are already open, or when the file has beat items
        /// or accompaniments; both export methods stop early when this is false.
        /// </summary>
        public bool IsReady
        {
            get
            {
                return IsMidiInputMode
                    || players_.Count > 0
                    || File != null && (!File.IsBeatItemsEmpty || File.Accompaniments.Count > 0);
            }
        }
        /// <summary>
        /// Reset() treats an open control as ready and only seeks, without rebuilding.
        /// </summary>
        public bool IsOpened
        {
            get
            {
                return players_.Count > 0;
            }
        }
        public bool IsPlaying
        {
            get
            {
                return playing_;
            }
            // OnPlayingChanged is raised only on an actual change, so repeated Stop or Pause calls
            // raise it at most once.
            private set
            {
                if (playing_ != value)
                {
                    playing_ = value;
                    OnPlayingChanged?.Invoke(this, playing_);
                }
            }
        }
        public bool Loop
        {
            get {
                return loop_;
            }

            // A change discards the open players, so the next Play or Seek rebuilds them and the
            // clock restarts from zero.
            set
            {
                if (loop_ != value)
                {
                    loop_ = value;
                    Clear(false);
                    OnLoopChanged?.Invoke(this, loop_);
                }
            }
        }

        /// <summary>
        /// is_begin is true for a LoopBegin change and false for a LoopEnd change; value is null
        /// when the flag was cleared.
        /// </summary>
        public delegate void LoopFlagChangedEventHandler(bool is_begin, TimeSpan? value);
        public event LoopFlagChangedEventHandler OnLoopFlagChanged;

        public TimeSpan? LoopBegin {
            get {
                return loop_begin_;
            }
            // Setting a begin later than the current end clears the end, which raises a second
            // OnLoopFlagChanged(false, null). Example: end 10 s, begin set to 12 s leaves begin 12
            // s and end null. The nested setter compares against null, which is false, so the two
            // setters never bounce back and forth.
            set
            {
                if (loop_begin_ != value)
                {
                    loop_begin_ = value;
                    // Players are discarded only while looping, since the bounds affect playback
                    // only then.
                    if (loop_)
                    {
                        Clear(false);
                    }
                    OnLoopFlagChanged?.Invoke(true, loop_begin_);
                    if (LoopEnd != null && LoopEnd < loop_begin_)
                    {
                        LoopEnd = null;
                    }
                }
            }
        }
        public TimeSpan? LoopEnd
        {
            get {
                return loop_end_;
            }
            // Mirror of LoopBegin: an end earlier than the current begin clears the begin.
            // Example: begin 30 s, end set to 20 s leaves begin null and end 20 s.
            set {
                if (loop_end_ != value)
                {
                    loop_end_ = value;
                    if (loop_)
                    {
                        Clear(false);
                    }
                    OnLoopFlagChanged?.Invoke(false, loop_end_);
                    if (LoopBegin != null && LoopBegin > loop_end_)
                    {
                        LoopBegin = null;
                    }
                }
            }
        }

        /// <summary>
        /// Every open player keyed by track ID or one of the two fixed IDs; the Reset overload
        /// replaces the whole list, and Clear disposes and empties it.
        /// </summary>
        SortedList<string, IPlayer> players_ = new SortedList<string, IPlayer>();
        /// <summary>
        /// The longest GetTotalTime among open players, or zero after Clear; playback finishes, or
        /// loops, when the clock reaches it.
        /// </summary>
        public TimeSpan Duration { get; private set; }
        /// <summary>
        /// Per-track note-on state from the MIDI keyboard, indexed by BeatItem track number, used
        /// to drop repeated note-offs.
        /// </summary>
        bool[] track_is_on_ = new bool[BeatItem.TrackCount];
        /// <summary>
        /// Caches the rendered WAV for each MIDI path; entries are only ever added, so the same
        /// path returns the first rendering.
        /// </summary>
        SortedList<string, string> midi_wave_map_ = new SortedList<string, string>();
        /// <summary>
        /// Clock time at the last Play; Stop and Finish seek back to it so A/B style replays start
        /// from the same point.
        /// </summary>
        public TimeSpan LastPlayPosition { get; private set; } = TimeSpan.Zero;

        /// <summary>
        /// Raised on the dispatcher at every clock tick while playing, with the current clock time.
        /// </summary>
        public event EventHandler<TimeSpan> OnProgressUpdate;
        public event EventHandler<TimeSpan> OnStart;
        public event EventHandler<TimeSpan> OnRepeatStarted;
        public event EventHandler OnPlay;
        public event EventHandler OnPause;
        public event EventHandler OnStop;
        public event EventHandler OnFinish;
        public event EventHandler<bool> OnPlayingChanged;
        public event EventHandler<bool> OnLoopChanged;
        public event EventHandler<string> OnExportAudioFile;
        public event System.ComponentModel.PropertyChangedEventHandler PropertyChanged;

        /// <summary>
        /// Returns the same single instance as Instance.
        /// </summary>
        public static PlaybackControl Get()
        {
            return Instance;
        }
        public static PlaybackControl Instance
        {
            get
            {
                return _instance;
            }
        }
        private PlaybackControl()
        {
            // The clock only keeps time and ticks every 40 ms; the players produce the sound, and
            // OnClockTicked uses the ticks for progress, loop and end detection.
            Clock = new MidiClock(false, new HighPrecisionTickGenerator(), TimeSpan.FromMilliseconds(40));
            Clock.Ticked += OnClockTicked;

            dispatcher_ = Dispatcher.CurrentDispatcher;
        }
        void ResetMIDITrackState()
        {
            for (int i = 0; i < track_is_on_.Length; i++)
            {
                track_is_on_[i] = false;
            }
        }
        /// <summary>
        /// Stops everything, disposes every player and the mixer file and rewinds the clock to
        /// zero; with destroy the clock is also disposed and set to null. OnStop is raised only if
        /// players were open, which is checked before the list is emptied.
        /// </summary>
        public void Clear(bool destroy)
        {
            bool was_not_empty = Players.Count > 0;

            Clock?.Stop();
            IsPlaying = false;
            Duration = TimeSpan.Zero;
            // The MIDI track player is also in players_, so it is disposed by the loop below.
            midi_track_player_ = null;
            foreach (var player in Players)
            {
                player?.Dispose();
            }
            players_.Clear();
            audio_file_?.Dispose();
            audio_file_ = null;
            if (was_not_empty)
            {
               OnStop?.Invoke(this, EventArgs.Empty);
            }
            Clock?.ResetCurrentTime();

            if (destroy)
            {
                Clock?.Dispose();
                Clock = null;
            }
            // Reset event state
            ResetMIDITrackState();
        }

        /***
         *  Make sure only one thread is calling this method.
         * */
        public async Task<string> MidiToWave(string midi_path)
        {
            if (midi_wave_map_.ContainsKey(midi_path))
            {
                return midi_wave_map_[midi_path];
            } else
            {
                // GetTempFileName creates an empty file with a unique name; moving it to the .wav
                // extension keeps that name reserved while giving the renderer the right file
                // type.
                string temp_name = System.IO.Path.GetTempFileName();
                string file_path = System.IO.Path.ChangeExtension(temp_name, ".wav");
                System.IO.File.Move(temp_name, file_path);

                // The rendering runs on a pool thread so the caller's thread is not blocked while
                // it waits.
                if (!await Task.Factory.StartNew(() =>
                {
                    return MIDIToWave.ToWave(midi_path, file_path);
                }))
                {
                    return String.Empty;
                }
                midi_wave_map_[midi_path] = file_path;
                return file_path;
            }
        }

        /// <summary>
        /// Gathers every source into a track-ID-to-file map, builds a MixerFile with each track's
        /// volume, EQ, volume map and offset, then runs the mix in a modal MixFileForm owned by
        /// parent. Returns false when nothing can be mixed or the MixerFile cannot be built,
        /// otherwise whether the dialog result was anything but false. The map uses Add, so two
        /// sources with the same track ID make it throw.
        /// </summary>
        public async Task<bool> MixAllChannelFile(Window parent, string out_path, AudioFileMixer.OutputType type, bool auto_close_when_success)
        {
            Logger.Info("开始导出音频文件：" + out_path);
            if (!IsReady)
            {
                return false;
            }
            Dictionary<string, string> id_files = new Dictionary<string, string>();
            if (File.SingerTracks != null)
            {
                foreach (var track in File.SingerTracks)
                {
                    // Singer tracks are mixed from the rendered WAV that VirtualSinger reports for
                    // each track; tracks without one are left out.
                    string wav_path = glob.VirtualSinger.Get().GetCurrentSingerTrack(track.TrackID);
                    if (wav_path != null && wav_path != String.Empty)
                    {
                        id_files.Add(track.TrackID, wav_path);
                    }
                }
            }
            if (File.MIDITracks != null && File.MIDITracks.Count > 0)
            {
                // All MIDI tracks are exported together into one temporary MIDI file and rendered
                // to a single WAV filed under the first MIDI track's ID. The temp path is new on
                // every call, so the MidiToWave cache does not reuse an earlier rendering here.
                string temp_name = System.IO.Path.GetTempFileName();
                if (MidiPlayback.ExportTracksToFile(File.MIDITracks, File.TempoMap, new TicksPerQuarterNoteTimeDivision(MusicScoreFile.TicksPerQuarterNote), temp_name))
                {
                    string wav_path = await MidiToWave(temp_name);
                    if (!string.IsNullOrEmpty(wav_path))
                    {
                        id_files.Add(File.MIDITracks.FirstOrDefault().TrackID, wav_path);
                    }
                }
            }
            foreach (var accompaniment in File.Accompaniments)
            {
                if (!String.IsNullOrEmpty(accompaniment.Path))
                {
                    // Only a path ending in ".mid", in any letter case, is rendered from MIDI;
                    // every other path is handed to the mixer as an audio file.
                    if (accompaniment.Path.ToLower().EndsWith(".mid"))
                    {
                        string mid_path = await MidiToWave(accompaniment.Path);
                        if (!string.IsNullOrEmpty(mid_path))
                        {
                            id_files.Add(accompaniment.TrackID, mid_path);
                        }
                    }
                    else
                    {
                        id_files.Add(accompaniment.TrackID, accompaniment.Path);
                    }
                }
            }

            if (id_files.Count == 0)
            {
                return false;
            }

            MixerFile audio_file = MixerFile.CreateMixerFile(id_files, true);
            if (audio_file == null)
            {
                return false;
            }

            foreach (var track in File.SingerTracks)
            {
                audio_file.SetVolume(track.TrackID, track.MasterVolume);
                audio_file.SetEQ(track.TrackID, track.EQProgram);
                // The volume map turns each singer track's volume automation into time positions
                // through the score's tempo map.
                audio_file.SetVolumeMap(track.TrackID, track.Volume, File.TempoMap);
            }
            foreach (var accompaniment in File.Accompaniments)
            {
                audio_file.SetVolume(accompaniment.TrackID, accompaniment.MasterVolume);
                audio_file.SetEQ(accompaniment.TrackID, accompaniment.EQProgram);
                // Offset shifts the accompaniment against the score; singer tracks get no offset.
                audio_file.SetOffset(accompaniment.TrackID, accompaniment.Offset);
            }

            // Raised before the mix starts, with the output path.
            OnExportAudioFile?.Invoke(this, out_path);
            // Mix.
            AudioFileMixer mixer = new AudioFileMixer();
            mixer.Output = type;

            dalroren.components.MixFileForm mix_file_form = new dalroren.components.MixFileForm();
            mix_file_form.Owner = parent;
            mix_file_form.Mixer = mixer;
            mix_file_form.Source = audio_file;
            mix_file_form.OutPath = out_path;
            if(auto_close_when_success)
            {
                // Lets the dialog close by itself when the mix succeeds.
                mix_file_form.EnablePublishStatus();
            }
            mix_file_form.StartMix();
            // ShowDialog returns bool?, so a null result also counts as success here.
            return mix_file_form.ShowDialog() != false;
        }

        /// <summary>
        /// 全通道引擎混音。混音包括歌手音轨，MIDI音轨，以及各伴奏。
        /// </summary>
        /// <param name="out_path">输出混音文件路径</param>
        /// <param name="type">混音输出的音频文件类型</param>
        /// <returns>混音执行异步开始成功</returns>

        public delegate void OnAsyncMixAllChannelFinished(bool success);
        /// <summary>
        /// Same source gathering and MixerFile setup as MixAllChannelFile, but the mix runs on a
        /// background task without a dialog. The returned true means only that the mix was started;
        /// the outcome arrives through callback, invoked on the dispatcher thread.
        /// </summary>
        public async Task<bool> AsyncMixAllChannelFile(string out_path, AudioFileMixer.OutputType type, System.Threading.CancellationTokenSource cancellation, OnAsyncMixAllChannelFinished callback)
        {
            Logger.Info("开始导出音频文件：" + out_path);
            if (!IsReady)
            {
                return false;
            }
            Dictionary<string, string> id_files = new Dictionary<string, string>();
            if (File.SingerTracks != null)
            {
                foreach (var track in File.SingerTracks)
                {
                    string wav_path = glob.VirtualSinger.Get().GetCurrentSingerTrack(track.TrackID);
                    if (wav_path != null && wav_path != String.Empty)
                    {
                        id_files.Add(track.TrackID, wav_path);
                    }
                }
            }
            if (File.MIDITracks != null && File.MIDITracks.Count > 0)
            {
                string temp_name = System.IO.Path.GetTempFileName();
                if (MidiPlayback.ExportTracksToFile(File.MIDITracks, File.TempoMap, new TicksPerQuarterNoteTimeDivision(MusicScoreFile.TicksPerQuarterNote), temp_name))
                {
                    string wav_path = await MidiToWave(temp_name);
                    if (!string.IsNullOrEmpty(wav_path))
                    {
                        id_files.Add(File.MIDITracks.FirstOrDefault().TrackID, wav_path);
                    }
                }
            }
            foreach (var accompaniment in File.Accompaniments)
            {
                if (!String.IsNullOrEmpty(accompaniment.Path))
                {
                    if (accompaniment.Path.ToLower().EndsWith(".mid"))
                    {
                        string mid_path = await MidiToWave(accompaniment.Path);
                        if (!string.IsNullOrEmpty(mid_path))
                        {
                            id_files.Add(accompaniment.TrackID, mid_path);
                        }
                    }
                    else
                    {
                        id_files.Add(accompaniment.TrackID, accompaniment.Path);
                    }
                }
            }

            if (id_files.Count == 0)
            {
                return false;
            }

            MixerFile audio_file = MixerFile.CreateMixerFile(id_files, true);
            if (audio_file == null)
            {
                return false;
            }

            foreach (var track in File.SingerTracks)
            {
                audio_file.SetVolume(track.TrackID, track.MasterVolume);
                audio_file.SetEQ(track.TrackID, track.EQProgram);
                audio_file.SetVolumeMap(track.TrackID, track.Volume, File.TempoMap);
            }
            foreach (var accompaniment in File.Accompaniments)
            {
                audio_file.SetVolume(accompaniment.TrackID, accompaniment.MasterVolume);
                audio_file.SetEQ(accompaniment.TrackID, accompaniment.EQProgram);
                audio_file.SetOffset(accompaniment.TrackID, accompaniment.Offset);
            }

            OnExportAudioFile?.Invoke(this, out_path);
            // Mix.
            AudioFileMixer mixer = new AudioFileMixer();
            mixer.Output = type;
  
            // The task is not awaited; exceptions from Mix are logged inside it, and audio_file is
            // disposed in finally whether the mix succeeds or fails.
            Task.Factory.StartNew(() =>
            {
                bool result = false;
                try
                {
                    result = mixer.Mix(audio_file, out_path,
                        (double progress) =>
                        {
                            // Invoke blocks the mixing thread until the dispatcher has run the
                            // check, so the callback never runs off the UI thread.
                            dispatcher_.Invoke(() => {
                                if (cancellation.IsCancellationRequested)
                                {
                                    return;
                                }
                                // Success is reported when progress reaches 1, unless cancellation
                                // was requested.
                                if (progress >= 1)
                                {
                                    callback?.Invoke(true);
                                }
                            });
                        }, cancellation.Token);
                }
                catch (Exception e)
                {
                    Logger.Error(e);
                }
                finally
                {
                    audio_file.Dispose();
                }
                // A false result, including one caused by an exception, reports failure unless the
                // mix was cancelled, in which case no callback is made.
                if (!result)
                {
                    dispatcher_.Invoke(() => {
                        if (!cancellation.IsCancellationRequested)
                        {
                            callback?.Invoke(false);
                        }
                    });
                }
                return result;
            });
            return true;
        }

        /// <summary>
        /// Live view of players_ values in key order.
        /// </summary>
        IList<IPlayer> Players
        {
            get
            {
                return players_.Values;
            }
        }
        // If not opened yet
        // You can seek even if not playing;
        public bool Reset()
        {
            // Players already open are reused as they are, so callers such as Play and Seek keep
            // the current clock position.
            if (IsOpened)
            {
                // reset for seek only.
                return true;
            }

            SortedList<string, IPlayer> players = new SortedList<string, IPlayer>();
            Dictionary<string, string> sound_files = new Dictionary<string, string>();
            if (File.SingerTracks != null)
            {
                // 设置歌手音轨
                byte player_number = 0;
                foreach (var track in File.SingerTracks)
                {
                    // Piano mode gives each singer track its own MIDI player on channel 0, 1, 2
                    // and so on, the channel being a FourBitNumber (0–15).
                    if (IsPiano)
                    {
                        IPlayer player = MidiPlayback.Get().OpenSingerTrack(new FourBitNumber((byte)(player_number++)), track.Items, File.TempoMap, track.TrackID);
                        if (player != null)
                        {
                            players.Add(track.TrackID, player);
                        }
                    }
                    else
                    {
                        // Outside piano mode singer tracks are not separate players; their
                        // rendered WAVs go into the shared mixer file below.
                        string wav_file_path = glob.VirtualSinger.Get().GetCurrentSingerTrack(track.TrackID);
                        if (wav_file_path != null && wav_file_path != String.Empty)
                        {
                            sound_files.Add(track.TrackID, wav_file_path);
                        }
                    }
                }
            }
            MidiPlayer midi_track_player = null;
            if (File.MIDITracks != null && File.MIDITracks.Count > 0)
            {
                // All MIDI tracks share one player under midi_tracks_player_id.
                midi_track_player = MidiPlayback.Get().OpenMIDITracks(File.MIDITracks, File.TempoMap, midi_tracks_player_id);
                if (midi_track_player != null)
                {
                    players.Add(midi_tracks_player_id, midi_track_player);
                }
            }
            foreach (var accompaniment in File.Accompaniments)
            {
                if (!String.IsNullOrEmpty(accompaniment.Path))
                {
                    if (accompaniment.Path.ToLower().EndsWith(".mid"))
                    {
                        // A .mid accompaniment gets its own MIDI player, which receives the
                        // accompaniment's offset directly.
                        IPlayer player = MidiPlayback.Get().OpenAccompaniment(accompaniment.Path, accompaniment.Offset, accompaniment.TrackID);
                        if (player != null)
                        {
                            players.Add(accompaniment.TrackID, player);
                        }
                    }
                    else
                    {
                        sound_files.Add(accompaniment.TrackID, accompaniment.Path);
                    }
                }
            }

            MixerFile audio_file = null;
            // Audio sources are opened only if at least one exists; each failure path disposes the
            // MIDI players built so far and returns false, leaving the control closed.
            if (sound_files.Count > 0)
            {
                audio_file = MixerFile.CreateMixerFile(sound_files, true);
                if (audio_file == null)
                {
                    foreach (var player in players.Values)
                    {
                        player?.Dispose();
                    }
                    return false;
                }
                AudioPlayback wav_track_player = new AudioPlayback();
                if (!wav_track_player.Load(audio_file))
                {
                    audio_file.Dispose();
                    foreach (var player in players.Values)
                    {
                        player?.Dispose();
                    }
                    return false;
                }
                players.Add(mixer_file_player_id, wav_track_player);
            }

            // Installing the new players goes through the public overload so volume, EQ and
            // duration are applied the same way for any caller.
            Reset(players, midi_track_player, audio_file);
            return true;
        }
        /// <summary>
        /// Installs a prepared set of players after Clear, recreating the clock if Clear(true)
        /// disposed it. Because Clear rewinds the clock, playback after a rebuild starts at zero. A
        /// null players argument keeps the list Clear just emptied.
        /// </summary>
        public void Reset(SortedList<string, IPlayer> players, MidiPlayer midi_track_player, MixerFile audio_file)
        {
            Clear(false);
            if (Clock == null)
            {
                Clock = new MidiClock(false, new HighPrecisionTickGenerator(), TimeSpan.FromMilliseconds(40));
                Clock.Ticked += OnClockTicked;
            }
            if (players != null)
            {
                players_ = players;
            }
            midi_track_player_ = midi_track_player;
            audio_file_ = audio_file;

            // 设置音量
            foreach (var track in File.SingerTracks)
            {
                // A track with its own player gets its volume on that player; otherwise it is part
                // of the mixer file. EQ is applied only to the mixer file.
                if (players_ != null && players_.ContainsKey(track.TrackID))
                {
                    players_[track.TrackID].Volume = track.MasterVolume;
                }
                else if (audio_file_ != null)
                {
                    audio_file_.SetVolume(track.TrackID, track.MasterVolume);
                }

                if (audio_file_ != null)
                {
                    audio_file_.SetEQ(track.TrackID, track.EQProgram);
                }
            }
            foreach (var accompaniment in File.Accompaniments)
            {
                if (players_ != null && players_.ContainsKey(accompaniment.TrackID))
                {
                    players_[accompaniment.TrackID].Volume = accompaniment.MasterVolume;
                }
                if (audio_file_ != null)
                {
                    audio_file_.SetEQ(accompaniment.TrackID, accompaniment.EQProgram);
                    // Accompaniment volume goes to the mixer file as well as to any player of the
                    // same ID; the mixer file ignores tracks it does not contain only if MixerFile
                    // does so.
                    audio_file_.SetVolume(accompaniment.TrackID, accompaniment.MasterVolume);
                    audio_file_.SetOffset(accompaniment.TrackID, accompaniment.Offset);
                }
            }
            UpdateVolumeMap();

            // Duration is the longest player. Example: singer mix 95 s and a MIDI accompaniment
            // 120 s give 120 s.
            TimeSpan duration = TimeSpan.Zero;
            foreach (var pair in players_)
            {
                if (pair.Value != null)
                {
                    TimeSpan each_player = pair.Value.GetTotalTime();
                    if (each_player > duration)
                    {
                        duration = each_player;
                    }
                }
            }
            Duration = duration;
            IsPlaying = false;

            // OnStart reports LastPlayPosition, not the rewound clock time.
            OnStart?.Invoke(this, LastPlayPosition);
        }

        public void Dispose()
        {
            // Disposes the clock too; a later Play would recreate it through the Reset overload.
            Clear(true);
        }

        public void Stop()
        {
            Clock?.Stop();
            foreach (var player in Players)
            {
                player?.Stop();
            }
            IsPlaying = false;
            // Returns to where the last Play started. The control stays open, so Seek does not
            // rebuild, and with IsPlaying already false it does not restart the players.
            Seek(LastPlayPosition);
            OnStop?.Invoke(this, EventArgs.Empty);
            // Judge Stop in progress.
            ResetMIDITrackState();
        }
        public bool Play()
        {
            // Opens the players if needed; after a rebuild the clock stands at zero, while after
            // Pause the position is kept.
            if (!Reset())
            {
                return false;
            }
            // 记录播放位置，便于AB之间反复切换。
            LastPlayPosition = CurrentTime;

            // Players start before the clock, so the first tick already sees IsPlaying true.
            foreach (var player in Players)
            {
                player?.Play();
            }
            IsPlaying = true;
            OnPlay?.Invoke(this, EventArgs.Empty);
            // 不能在播放线程上更新UI。因此时钟的事件单独Dispatch。
            Clock.Start();
            return true;
        }
        /// <summary>
        /// Keeps players open and the clock position, so the next Play resumes here.
        /// </summary>
        public void Pause()
        {
            foreach (var player in Players)
            {
                player?.Pause();
            }
            IsPlaying = false;
            Clock?.Stop();

            OnPause?.Invoke(this, EventArgs.Empty);
        }
        /// <summary>
        /// Opens the players if needed, clamps the target into the loop range when looping, moves
        /// every player and the clock there, and resumes them if playback was running. Example:
        /// loop 5 s–open end, Duration 60 s: a seek to 2 s goes to 5 s and one to 70 s goes to 60
        /// s.
        /// </summary>
        public bool Seek(TimeSpan time)
        {
            if (!Reset())
            {
                return false;
            }

            // Calculate loop range.
            if (Loop)
            {
                TimeSpan range_begin = LoopBegin ?? TimeSpan.Zero;
                TimeSpan range_end = LoopEnd ?? Duration;
                if (time < range_begin)
                {
                    time = range_begin;
                }
                if (time > range_end)
                {
                    time = range_end;
                }
            }

            foreach (var player in Players)
            {
                // Each player is stopped before seeking and restarted below only if playing, so
                // paused players stay silent at the new position.
                player?.Stop();
                player?.Seek(time);
            }

            Clock.SetCurrentTime(time);
            if (IsPlaying)
            {
                foreach (var player in Players)
                {
                    player?.Play();
                }
                Clock.Start();
            }
            return true;
        }
        public TimeSpan CurrentTime
        {
            get
            {
                // Zero while the clock is disposed, after Dispose.
                if (Clock == null)
                {
                    return TimeSpan.Zero;
                }
                return Clock.CurrentTime;
            }
        }
        /// <summary>
        /// Called when playback reaches the end; stops and returns to LastPlayPosition like Stop,
        /// but raises OnFinish and keeps the note-on flags.
        /// </summary>
        void Finish()
        {
            Clock?.Stop();
            foreach (var player in Players)
            {
                player?.Stop();
            }
            IsPlaying = false;
            Seek(LastPlayPosition);
            OnFinish?.Invoke(this, EventArgs.Empty);
        }
        /// <summary>
        /// Runs on the tick generator's thread and queues the work to the dispatcher. The IsPlaying
        /// check drops ticks that were queued before a Stop or Pause took effect.
        /// </summary>
        void OnClockTicked(object sender, EventArgs e)
        {
            dispatcher_.InvokeAsync(() =>
            {
                if (!IsPlaying)
                {
                    return;
                }
                TimeSpan time = CurrentTime;
                OnProgressUpdate?.Invoke(this, time);

                // If is in MIDIInput mode. Finish will be invode by manual operation.
                if(IsMidiInputMode)
                {
                    return;
                }

                if (Loop)
                {
                    TimeSpan range_begin = LoopBegin ?? TimeSpan.Zero;
                    TimeSpan range_end = LoopEnd ?? Duration;
                    // At the loop end, or the score end if earlier, playback jumps back when the
                    // range is valid. Example: loop 10–20 s, Duration 60 s: the tick at about
                    // 20.04 s seeks to 10 s and raises OnRepeatStarted. With begin 70 s past a 60
                    // s Duration it finishes instead.
                    if (time >= range_end || time >= Duration)
                    {
                        if (range_begin < range_end && range_begin < Duration)
                        {
                            Seek(range_begin);
                            OnRepeatStarted?.Invoke(this, range_begin);
                        }
                        else
                        {
                            Finish();
                        }
                    }
                }
                else if ( time >= Duration)
                {
                    Finish();
                }
            });
        }

        /// <summary>
        /// Runs on the MIDI input thread. Only note events whose note number maps to a valid
        /// BeatItem track pass; the rest of the work is queued to the dispatcher, where
        /// track_is_on_ is read and written.
        /// </summary>
        void OnMediaInputEventReceived(object sender, MidiEvent e)
        {
            if (!IsPlaying || e == null)
            {
                return;
            }

            NoteEvent node_event = e as NoteEvent;
            if(node_event == null){
                return;
            }
            MIDIInputEvent input_event = new MIDIInputEvent();
            input_event.Track = BeatItem.NoteNumberToTrack((byte)node_event.NoteNumber);
            if (input_event.Track < 0 || input_event.Track >= BeatItem.TrackCount)
            {
                return ;
            }

            dispatcher_.InvokeAsync(() =>
            {
                // A NoteOn with velocity 0 counts as a release, as in the MIDI standard.
                input_event.On = (e.EventType == MidiEventType.NoteOn) && ((byte)node_event.Velocity > 0);
                // The event is stamped with the score clock time at the moment the dispatcher
                // handles it.
                input_event.Tick = CurrentTime;
                input_event.Velocity = (byte)node_event.Velocity;
                bool track_is_on = track_is_on_[input_event.Track];
                // 如果按下，本来已经打开，声音自动合并。
                if (track_is_on && input_event.On)
                {
                    // 首先发送一次半关闭
                    MIDIInputEvent close_event = new MIDIInputEvent();
                    close_event = input_event;
                    close_event.On = false;
                    MIDIInputEventReceived?.Invoke(sender, close_event);
                    //然后发送一次开启
                }else if (!track_is_on && !input_event.On)
                {
                    // 本来关闭，不用响应了。
                    return;
                }
                // Records the new state so that a second release of an already-released track is
                // dropped by the branch above.
                track_is_on_[input_event.Track] = input_event.On;
                MIDIInputEventReceived?.Invoke(sender, input_event);
            });
        }

        /// <summary>
        /// Reapplies each singer track's volume automation to the mixer file; tracks played by MIDI
        /// players are unaffected.
        /// </summary>
        void UpdateVolumeMap()
        {
            if (audio_file_ != null && File != null)
            {
                foreach (var track in File.SingerTracks)
                {
                    audio_file_.SetVolumeMap(track.TrackID, track.Volume, File.TempoMap);
                }
            }
        }
        /// <summary>
        /// Rebuilds the combined MIDI track player from the current File while keeping the other
        /// players; the old one is removed from players_ before disposal, and the new one starts if
        /// playing and moves to the clock time. If opening fails, no MIDI track player remains.
        /// </summary>
        void ResetMIDITrack()
        {
            players_.Remove(midi_tracks_player_id);
            midi_track_player_?.Dispose();
            midi_track_player_ = MidiPlayback.Get().OpenMIDITracks(File.MIDITracks, File.TempoMap, midi_tracks_player_id);
            if (midi_track_player_ != null)
            {
                players_.Add(midi_tracks_player_id, midi_track_player_);
                if (IsPlaying)
                {
                    midi_track_player_.Play();
                }
                midi_track_player_.Seek(CurrentTime);
            }
        }
        /// <summary>
        /// Ignored while closed, since the next Reset reads the current data anyway. A null change
        /// or any structural change discards all players, so the next Play or Seek rebuilds them
        /// from zero; a volume-map change is applied in place.
        /// </summary>
        void OnDataChanged(CommandData pre, CommandData current, CommandChange change)
        {
            if (!IsOpened)
            {
                return;
            }
            if (change == null || change.ItemsChanged || change.TempoMapChanged
                || change.AccompanimentChanged || change.SingerTrackChanged || change.ToneChanged
                || change.MIDITrackChanged || change.TrackProgramChanged || change.TrackNameChanged)
            {
                // Split to clear()
                Clear(false);
                return;
            }
            if (change != null && change.VolumeMapChanged)
            {
                UpdateVolumeMap();
                return;
            }
            if (midi_track_player_ != null && change != null)
            {
                // MIDI，伴奏和歌手SINGER会影响播放中的状态，而不是历史状态，而历史状态的播放是有WAV文件的
                if (change.TrackProgramChanged || change.ControlMapChanged)
                {
                    ResetMIDITrack();
                }
            }
        }

        /*
         * Volume Event
         * */
        public void OnTrackVolumeChanged(string track_id, StereoVolume volume)
        {
            if (string.IsNullOrEmpty(track_id))
            {
                return;
            }
            IPlayer player = null;
            if (players_.TryGetValue(track_id, out player))
            {
                player.Volume = volume;
            }
            else if (midi_track_player_ != null && File.MIDITracks.Any(track => track.TrackID == track_id))
            {
                // The MIDI tracks share one player, opened with each track's volume.
                ResetMIDITrack();
            }
            else if (audio_file_ != null)
            {
                audio_file_.SetVolume(track_id, volume);
            }
        }
        /// <summary>
        /// EQ lives only in the mixer file, so tracks played by MIDI players are unaffected.
        /// </summary>
        public void OnTrackEQChanged(string track_id, string eq_program)
        {
            if (string.IsNullOrEmpty(track_id))
            {
                return;
            }
            if (audio_file_ != null)
            {
                audio_file_.SetEQ(track_id, eq_program);
            }
        }
        /// <summary>
        /// Subscribed by the File setter; project settings have no effect on playback here.
        /// </summary>
        void OnProjectSetting(ProjectSetting setting)
        {
        }

        /// <summary>
        /// Created when the class is first used; the constructor captures that thread's dispatcher.
        /// </summary>
        static PlaybackControl _instance = new PlaybackControl();
    }

    /// <summary>
    /// Creates one instance of every concrete class in this assembly that is assignable to T. The
    /// query is deferred, so instances are created during enumeration and anew on each enumeration,
    /// and Activator.CreateInstance needs a public parameterless constructor on each such class.
    /// </summary>
    internal static class ReflectionHelper
    {
        public static IEnumerable<T> CreateAllInstancesOf<T>()
        {
            return typeof(ReflectionHelper).Assembly.GetTypes()
                .Where(t => typeof(T).IsAssignableFrom(t))
                .Where(t => !t.IsAbstract && t.IsClass)
                .Select(t => (T)Activator.CreateInstance(t));
        }
    }
}
