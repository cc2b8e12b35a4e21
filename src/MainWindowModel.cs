/*
 * Drives the main editor window as its WPF view model. The constructor builds every ICommand as a
 * RelayCommand from a private Executed handler and, where the command needs one, a CanExecute
 * predicate that reads the shared MusicScoreFile, the MusicGrid model or the PlaybackControl
 * singleton. Most handlers open a dialog and pass the result to File or Grid.model, then call
 * ResetState when project content is replaced. Playback, audio export, a cappella saving and
 * publishing share one two-stage path: VirtualSinger first produces pitch lines,
 * OnPitchLineBeforeVSingerData imports them and requests synthesis, and a per-caller callback then
 * plays, mixes or uploads.
 */
using System;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.ComponentModel;
using System.Linq;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using System.IO;
using System.Windows;
using System.Windows.Input;
using System.Windows.Threading;
using System.Collections.ObjectModel;
using System.Windows.Controls;
using Microsoft.Win32;
using NAudio.Wave;
using dalroren.components;
using dalroren.ViewModel;
using dalroren.Player;
using dalroren.glob;
using NLog;
using Melanchall.DryWetMidi.Core;
using Melanchall.DryWetMidi.Interaction;
using Newtonsoft.Json.Linq;
using System.Threading;
using dalroren.Statistics;
using dalroren.Base;
using System.Diagnostics;
using Newtonsoft.Json;
using dalroren.User;
using System.Windows.Media.Effects;

namespace dalroren
{
    /// <summary>
    /// Keeps no edit history of its own: undo, redo and data-state flags live in File, and this
    /// class only reacts to the events File raises.
    /// </summary>
    public class MainWindowModel : INotifyPropertyChanged
    {
        /// <summary>
        /// Raised only with the name InstrumentName, from OnDataChanged when a track's program
        /// changes and from OnSelectedSingerChanged when the selection moves. The commands never
        /// change, and the menu collections notify through their own ObservableCollection events.
        /// </summary>
        public event PropertyChangedEventHandler PropertyChanged;

        public ICommand NewProject { get; }
        public ICommand OpenProject { get; }
        public ICommand Save { get; }
        public ICommand SaveAs { get; }
        public ICommand Exit { get; }

        public ICommand Undo { get; }
        public ICommand Redo { get; }
        public ICommand SelectAll { get; }
        public ICommand Cut { get; }
        public ICommand Copy { get; }
        public ICommand Paste { get; }
        public ICommand Delete { get; }
        public ICommand LoadAccompaniment { get; }
        public ICommand LoadMidi { get; }

        public ICommand PlayPause { get; }
        public ICommand Stop { get; }
        public ICommand ExportJson { get; }
        public ICommand About { get; }
        public ICommand ViewHelp { get; }
        public ICommand ViewExample { get; }
        public ICommand Update { get; }
        public ICommand Feedback { get; }

        public ICommand ToggleLoopPlay { get; }
        public ICommand AddSinger { get; }
        public ICommand AddMIDI { get; }
        public ICommand AddBeat { get; }
        public ICommand ChangeSinger { get; }
        public ICommand ParameterMode { get; }
        public ICommand EditMode { get; }
        public ICommand ExportMP3 { get; }
        public ICommand ExportWav { get; }
        public ICommand ExportLyric { get; }
        public ICommand ExportMIDITrackToMIDI { get; }
        public ICommand ExportSingerTrackToMIDI { get; }
        public ICommand ImportToneOrigins { get; }
        public ICommand ImportMidi { get; }

        public ICommand OpenHistoryProject { get; }
        public ICommand MidiMode { get; }
        public ICommand DeviceSettings { get; }
        public ICommand Config { get; }
        public ICommand PenMode { get; }
        public ICommand SelectMode { get; }
        public ICommand InsertMode { get; }

        public ICommand SetReverb { get; }
        public ICommand ChordSelect { get; }

        public ICommand InstrumentSelect { get; }
        public ICommand Solo { get; }
        public ICommand PlayAllTrack { get; }

        /// <summary>
        /// Has a private setter but raises no change notification, so it has to be final before the
        /// view binds to it. That is why the registry check that can set it runs inside the
        /// constructor.
        /// </summary>
        public Visibility EnableDebugMenu { get; private set; } = Visibility.Collapsed;

        public ICommand LoadCappellaAudio { get; }
        public ICommand SaveCappellaAudio { get; }

        public ICommand AutoBreath { get; }
        public ICommand AutoLeft { get; }
        public ICommand AutoRight { get; }

        public ICommand AutoAlignLeft { get; }
        public ICommand AutoAlignRight { get; }

        public ICommand AccompanimentTemplate { get; }

        public ICommand HomePage { get; }

        public ICommand ReturnMain { get; }

        public ICommand PublicOpus { get; }

        /// <summary>
        /// Many predicates and handlers, such as LoadAccompaniment_CanExecuted and Cut_CanExecute,
        /// read this without a null check. It must therefore be set before WPF queries those
        /// commands, even though the constructor itself accepts a null file.
        /// </summary>
        public MusicScoreFile File { get; set; }
        public components.MusicGrid Grid { get; set; }
        public MainWindow Main { get; set; }
        /// <summary>
        /// Walks grid, model and m_tes with null-conditional access, so it yields null instead of
        /// throwing when any link is missing. Every lookup of the current track in this class
        /// starts from this ID.
        /// </summary>
        public string CurrentTrackID { get { return Grid?.model?.m_tes?.select_singer; } }
        public string InstrumentName
        {
            get
            {
                // A null File, an unknown track ID or no selection all leave track null and skip
                // the TrackUtilities call.
                var track = File?.GetTrack(CurrentTrackID);
                // When there is no track, or TrackUtilities returns null, the fixed default
                // instrument name (piano) is shown instead.
                return (track != null ? TrackUtilities.GetInstrumentName(track) : null) ?? "钢琴";
            }
        }
        public ObservableCollection<ProjectHistoryItem> History
        {
            get
            {
                // Hands out the ProjectHistory singleton's own collection, the same one whose
                // CollectionChanged event the constructor watches to rebuild HistoryMenuItems.
                return ProjectHistory.Get().Items;
            }
        }

        /// <summary>
        /// Rebuilt completely by UpdateHistoryMenuItems on every history change. Each entry carries
        /// its project path as CommandParameter.
        /// </summary>
        public ObservableCollection<MenuItem> HistoryMenuItems { get; private set; } = new ObservableCollection<MenuItem>();
        /// <summary>
        /// Filled once by InitReverbMenuItems. After that, only the IsChecked state of its items
        /// changes, in UpdateReverbMenuItems.
        /// </summary>
        public ObservableCollection<MenuItem> ReverbMenuItems { get; private set; } = new ObservableCollection<MenuItem>();

        /// <summary>
        /// Created lazily the first time a publish mix succeeds, then reused by later uploads from
        /// the same model.
        /// </summary>
        private Uploader uploader_ = null;

        /// <summary>
        /// Runs in a fixed order: file events, the debug check, the grid, the commands, the
        /// singleton subscriptions, and finally the menus. The menus must come after the commands
        /// because each generated MenuItem copies OpenHistoryProject or SetReverb at creation time,
        /// and building them earlier would bind null commands. grid must be non-null because its
        /// model is subscribed to immediately.
        /// </summary>
        public MainWindowModel(components.MusicGrid grid, MusicScoreFile file, MainWindow main)
        {
            File = file;
            if (File != null)
            {
                File.ProjectPathChangedEvent += OnProjectPathChanged;
                File.DataStateChangedEvent += UpdateTitle;
                File.SettingsChangedEvent += OnProjectSetting;
                // The VirtualSinger singleton is subscribed before this class's own OnDataChanged,
                // so on each data change its handler runs first, since multicast delegates fire in
                // subscription order.
                File.DataChangedEvent += VirtualSinger.Get().OnDataChanged;
                File.DataChangedEvent += OnDataChanged;
            }

            // Only the existence of the subkey matters; its values are never read. Any registry
            // exception is swallowed and simply leaves the debug menu hidden.
            try
            {
                //Diagnostics
                RegistryKey SCUserKey = Registry.CurrentUser.OpenSubKey("SoftWare\\Lanmetra\\Debug\\CanLoadCurrentDirectory");
                if (SCUserKey != null)
                {
                    EnableDebugMenu = Visibility.Visible;
                }
            }
            catch (Exception) { }

            Grid = grid;
            Main = main;

            Grid.model.selectedSingerChanged += OnSelectedSingerChanged;
            NewProject = new RelayCommand(NewProject_Executed);
            OpenProject = new RelayCommand(OpenProject_Executed);
            Save = new RelayCommand(Save_Executed);
            SaveAs = new RelayCommand(SaveAs_Executed);
            OpenHistoryProject = new RelayCommand(OpenHistoryProject_Executed);
            Exit = new RelayCommand(Exit_Executed);
            // Each command built with a second delegate is disabled whenever that predicate
            // returns false. Commands built without one are always enabled.
            Undo = new RelayCommand(Undo_Executed, Undo_CanExecute);
            Redo = new RelayCommand(Redo_Executed, Redo_CanExecute);
            SelectAll = new RelayCommand(Select_All);
            Cut = new RelayCommand(Cut_Executed, Cut_CanExecute);
            // Copy shares Cut's predicate, so copying is also unavailable in AI projects and when
            // nothing is selected.
            Copy = new RelayCommand(Copy_Executed, Cut_CanExecute);
            Paste = new RelayCommand(Paste_Executed, Paste_CanExecute);
            Delete = new RelayCommand(Delete_Executed, Delete_CanExecute);
            LoadAccompaniment = new RelayCommand(LoadAccompaniment_Executed, LoadAccompaniment_CanExecuted);
            LoadMidi = new RelayCommand(LoadMidi_Executed, LoadMidi_CanExecuted);
            PlayPause = new RelayCommand(PlayPause_Executed, PlayPause_CanExecute);
            Stop = new RelayCommand(Stop_Executed, Stop_CanExecute);
            ExportJson = new RelayCommand(ExportJson_Executed);
            About = new RelayCommand(About_Executed);
            ViewHelp = new RelayCommand(ViewHelp_Executed);
            Feedback = new RelayCommand(Feedback_Executed);
            ToggleLoopPlay = new RelayCommand(ToggleLoopPlay_Executed);
            AddSinger = new RelayCommand(Add_Singer, Add_SingerCanExecute);
            AddMIDI = new RelayCommand(AddMIDITrack);
            AddBeat = new RelayCommand(AddBeatTrack);
            ChangeSinger = new RelayCommand(Change_Singer);
            ParameterMode = new RelayCommand(Parameter_Mode);
            EditMode = new RelayCommand(Edit_Mode);
            MidiMode = new RelayCommand(Midi_Mode, Midi_Mode_CanExecute);
            DeviceSettings = new RelayCommand(DeviceSettings_Executed);
            Config = new RelayCommand(Config_Executed);
            // MP3 export reuses the WAV predicate, so both exports are enabled exactly when the
            // player reports IsReady.
            ExportMP3 = new RelayCommand(ExportMP3_Executed, ExportWav_CanExecute);
            ExportWav = new RelayCommand(ExportWav_Executed, ExportWav_CanExecute);
            ExportLyric = new RelayCommand(ExportLyric_Executed, ExportLyric_CanExecute);
            ExportMIDITrackToMIDI = new RelayCommand(ExportMIDITrackToMIDI_Executed, ExportMIDITrackToMIDI_CanExecute);
            ExportSingerTrackToMIDI = new RelayCommand(ExportSingerTrackToMIDI_Executed, ExportSingerTrackToMIDI_CanExecute);
            // ImportToneOrigins reuses the LoadMidi predicate, so it needs a selected track and a
            // non-AI project.
            ImportToneOrigins = new RelayCommand(ImportToneOrigins_Executed, LoadMidi_CanExecuted);
            ImportMidi = new RelayCommand(ImportMIDI_Executed, ImportMIDI_CanExecuted);
            PenMode = new RelayCommand(Pen_Mode);
            SelectMode = new RelayCommand(Select_Mode);
            InsertMode = new RelayCommand(Insert_Mode);

            SetReverb = new RelayCommand(SetReverb_Executed, SetReverb_CanExecuted);

            ViewExample = new RelayCommand(ViewExample_Executed);
            Update = new RelayCommand(Update_Excuted);
            ChordSelect = new RelayCommand(ChordSelect_Executed);
            InstrumentSelect = new RelayCommand(InstrumentSelect_Executed);
            Solo = new RelayCommand(Solo_Executed);
            PlayAllTrack = new RelayCommand(PlayAllTrack_Executed);

            LoadCappellaAudio = new RelayCommand(LoadCappellaAudio_Executed, LoadCappellaAudio_CanExecute);
            SaveCappellaAudio = new RelayCommand(SaveCappellaAudio_Executed);

            AutoBreath = new RelayCommand(AutoBreath_Executed, AutoBreath_CanExecute);
            AutoLeft = new RelayCommand(AutoLeft_Executed, AutoLeft_CanExecute);
            AutoRight = new RelayCommand(AutoRight_Executed, AutoRight_CanExecute);
            AutoAlignLeft = new RelayCommand(AutoAlignLeft_Executed, AutoAlignLeft_CanExecute);
            AutoAlignRight = new RelayCommand(AutoAlignRight_Executed, AutoAlignRight_CanExecute);

            AccompanimentTemplate = new RelayCommand(AccompanimentTemplate_Executed, AccompanimentTemplate_CanExecute);

            HomePage = new RelayCommand(HomePage_Executed);

            ReturnMain = new RelayCommand(ReturnMain_Executed, ReturnMain_CanExecute);

            PublicOpus = new RelayCommand(OnPublicOpus);

            // OnTonesListFinished answers the parameter-mode requests sent by OnMusicParamChanged.
            // OnPitchLineBeforeVSingerData is the second stage of every
            // RequestPitchLineBeforeVSingerData call made by this class.
            ProjectHistory.Get().Items.CollectionChanged += OnHistoryChanged;
            VirtualSinger.Get().OnTonesListFinished += OnTonesListFinished;
            VirtualSinger.Get().OnPitchLineBeforeVSingerData += OnPitchLineBeforeVSingerData;
            UpdateHistoryMenuItems();
            UpdateTitle();

            InitReverbMenuItems();
        }

        /// <summary>
        /// Clears and recreates every item instead of diffing, which is why it can serve both
        /// construction and any history collection change. Each item sends its path to
        /// OpenHistoryProject and uses the shared application menu style.
        /// </summary>
        private void UpdateHistoryMenuItems()
        {
            HistoryMenuItems.Clear();
            foreach (var item in ProjectHistory.Get().Items)
            {
                MenuItem menuItem = new MenuItem();
                menuItem.Header = item.Path;
                menuItem.CommandParameter = item.Path;
                menuItem.Command = OpenHistoryProject;
                menuItem.HorizontalContentAlignment = HorizontalAlignment.Left;
                menuItem.VerticalContentAlignment = VerticalAlignment.Top;
                menuItem.SetValue(FrameworkElement.StyleProperty, Application.Current.Resources["dalroren.MenuItem"]);
                HistoryMenuItems.Add(menuItem);
            }
        }

        /// <summary>
        /// Creates one checkable item per program and checks the one matching the current track's
        /// program. Later changes only toggle IsChecked, through UpdateReverbMenuItems.
        /// </summary>
        private void InitReverbMenuItems()
        {
            string current = GetCurrentReverbProgram();
            foreach (string program in ReverbPrograms.Programs())
            {
                MenuItem menuItem = new MenuItem();
                menuItem.Header = program;
                menuItem.CommandParameter = program;
                menuItem.Command = SetReverb;
                menuItem.HorizontalContentAlignment = HorizontalAlignment.Left;
                menuItem.VerticalContentAlignment = VerticalAlignment.Top;
                menuItem.IsCheckable = true;
                menuItem.IsChecked = current == program;
                menuItem.SetValue(FrameworkElement.StyleProperty, Application.Current.Resources["dalroren.MenuItem"]);
                ReverbMenuItems.Add(menuItem);
            }
        }

        /// <summary>
        /// Starts from the default program name and overrides it with the current track's EQProgram
        /// when that is non-empty. The result always goes through GetProgramName, so callers
        /// compare menu items against whatever that function returns.
        /// </summary>
        private string GetCurrentReverbProgram()
        {
            string program = ReverbPrograms.DefaultProgramName;
            var track = GetCurrentTrack();
            if (track != null && !string.IsNullOrEmpty(track.EQProgram))
            {
                program = track.EQProgram;
            }
            return ReverbPrograms.GetProgramName(program);
        }

        public void UpdateReverbMenuItems()
        {
            string current = GetCurrentReverbProgram();
            foreach (MenuItem menuItem in ReverbMenuItems)
            {
                // CommandParameter holds the program string set in InitReverbMenuItems, and this
                // collection is filled only there, so the cast to string holds for every item.
                menuItem.IsChecked = current == (string)menuItem.CommandParameter;
            }
        }

        /// <summary>
        /// Returns null when no file is loaded or nothing is selected. Callers often cast the
        /// result with as to SingerTrack or MIDITrack, which also yields null for a track of the
        /// other kind.
        /// </summary>
        public BaseTrackInfo GetCurrentTrack()
        {
            if (File == null || string.IsNullOrEmpty(CurrentTrackID))
                return null;
            return File.GetTrack(CurrentTrackID);
        }

        private void OnHistoryChanged(object sender, NotifyCollectionChangedEventArgs e)
        {
            UpdateHistoryMenuItems();
        }

        private bool LoadAccompaniment_CanExecuted(object sender)
        {
            // AI projects cannot take an extra accompaniment. File is read directly here, so it
            // must already be set when WPF queries this command.
            return !File.IsAIProject;
        }

        private bool LoadMidi_CanExecuted(object sender)
        {
            // Needs a selected track, because LoadMidi_Executed loads into that track, and a
            // project that is not an AI project.
            return !String.IsNullOrEmpty(CurrentTrackID) && !File.IsAIProject;
        }

        private bool ImportMIDI_CanExecuted(object sender)
        {
            return !File.IsAIProject;
        }

        private void Select_All(object obj)
        {
            Grid.model.SelectAll();
        }

        private void OnProjectPathChanged(string path)
        {
            UpdateTitle();
        }

        private void OnProjectSetting(ProjectSetting setting)
        {
        }

        /// <summary>
        /// Builds the title from the project file name and appends a star for unsaved changes. For
        /// example, FilePath "C:\songs\demo.prj" with DataChanged true gives "demo.prj*" after the
        /// fixed prefix, and an empty path gives the new-project label instead. Returns early until
        /// both the main window and the file exist, which covers the call made during construction.
        /// </summary>
        private void UpdateTitle()
        {
            if (null == Main || null == File)
                return;
            string projectName = string.Empty;
            if (!string.IsNullOrEmpty(File.FilePath))
            {
                projectName = Path.GetFileName(File.FilePath);
            }
            // Only a saved project reports its file name to VirtualSinger; an unsaved project
            // makes no call at all.
            if(projectName.Length > 0)
            {
                VirtualSinger.Get().UpdateProjectName(projectName);
            }
            
            if(string.IsNullOrEmpty(projectName))
            {
                projectName += "新项目";
            }
            if (File.DataChanged)
            {
                projectName += "*";
            }
            
            string newTitle = "歌叽歌叽2.0 - " + projectName;
            // Assigns only on a real change, because this runs on every DataStateChanged and path
            // change event.
            if (newTitle != Main.Title)
            {
                Main.Title = newTitle;
            }
        }

        private void Edit_Mode(Object obj)
        {
            // Edit and parameter modes both hide the MIDI input overlay that Midi_Mode shows.
            Main.toneEdit.EditMode();
            Main.musicGridMidiInput.Visibility = Visibility.Hidden;
        }

        private void Pen_Mode(Object obj)
        {
            Grid.SetEditMode(components.MusicGrid.EditMode.pen);
        }

        private void Select_Mode(Object obj)
        {
            Grid.SetEditMode(components.MusicGrid.EditMode.select);
        }

        private void Insert_Mode(Object obj)
        {
            // Toggles by passing the negation of the model's current insertMode flag.
            Grid.model.SetInsertMode(!Grid.model.insertMode);
        }

        private void Parameter_Mode(Object obj)
        {
            Main.toneEdit.ParameterMode();
            Main.musicGridMidiInput.Visibility = Visibility.Hidden;
        }

        private void Midi_Mode(object obj)
        {
            // Resets window state before showing the MIDI input overlay. Its predicate requires
            // MidiInput to have an open input device.
            ResetState();
            Main.musicGridMidiInput.Visibility = Visibility.Visible;
        }

        private void DeviceSettings_Executed(object obj)
        {
            // Both settings dialogs are modal and owned by the main window; nothing is read back
            // from them here.
            components.DeviceSettings f = new components.DeviceSettings();
            f.Owner = Main;
            f.ShowDialog();
        }

        private void Config_Executed(object obj)
        {
            ConfigForm cfgf = new ConfigForm();
            cfgf.Owner = Main;
            cfgf.ShowDialog();
        }

        /// <summary>
        /// Moves the selection to the singer after the current one, wrapping around. With three
        /// singers and the current one at position 1, the loop reads V0 (index becomes 1), then V1,
        /// which matches, so index becomes 2 and V2 is selected. With the current one last, index
        /// wraps to 0 and V0 is selected. If the current ID is absent, the loop stops when index
        /// wraps to 0, and the first singer is chosen.
        /// </summary>
        private void Change_Singer(Object obj)
        {
            int total = Grid.model.m_tes.singer_list.Count;
            // With zero or one singer there is nothing to switch to, and the modulo below would be
            // meaningless.
            if (total <= 1)
                return;

            int index = 0;
            string id;
            do
            {
                id = Grid.model.m_tes.singer_list.Values[index].id;
                index = (index + 1) % total;
            }
            while (CurrentTrackID != id && index != 0); //Loop until peek next

            Grid.model.SelectSinger(Grid.model.m_tes.singer_list.Values[index].id);

            // Always ends in edit mode, so the newly selected track is not left in parameter mode.
            Edit_Mode(obj);
        }

        private void Add_Singer(object parameter)
        {
            // A "TrackView" parameter marks a click from the track area; any other parameter,
            // including null, is counted as the top toolbar. The same pattern appears in the other
            // insert handlers.
            string sTrackRegion = "顶部功能";
            if (parameter != null && parameter is string && (string)parameter == "TrackView")
            {
                sTrackRegion = "音轨区";
            }
            // The statistic is posted before the File check, so the click is counted even when no
            // project is loaded.
            Statistics.StatisticsService.GetInstance().Post(StatisticsID.InserSingerTrackMenuClick, "点击", "插入人声", sTrackRegion);
            if (File == null)
                return;

            SingerSelectForm singerSelectForm = new SingerSelectForm("");
            singerSelectForm.WindowStartupLocation = WindowStartupLocation.CenterOwner;
            singerSelectForm.Owner = Application.Current.MainWindow;
            if (singerSelectForm.ShowDialog() == true)
            {
                // The dialog returns only a name, and the SingerInfo is looked up again from the
                // SingerList singleton.
                SingerInfo singer = SingerList.Get().GetSinger(singerSelectForm.SelectedName);
                SingerTrack track = File.CreateSingerTrack(singer);
                // 是否为用虚拟人添加轨道
                if (!String.IsNullOrEmpty(singer.UserID))
                {
                    // Only singers with a UserID get their SingerInfo copied onto the track; other
                    // tracks keep what CreateSingerTrack gave them.
                    track.SetSingerInfo(singer);
                }
                // Placing the track one past the current maximum puts it last without renumbering
                // others; with indices 0 to 3 in use, it gets 4.
                track.SetSortIndex(File.GetMaxSortIndx() + 1);
                File.AddSingerTrack(track);
            }
        }

        private bool Add_SingerCanExecute(object sender)
        {
            return File != null && !File.IsAIProject;
        }

        private void AddMIDITrack(object parameter)
        {
            string sTrackRegion = "顶部功能";
            if (parameter != null && parameter is string && (string)parameter == "TrackView")
            {
                sTrackRegion = "音轨区";
            }
            Statistics.StatisticsService.GetInstance().Post(StatisticsID.InserMIDITrackMenuClick, "点击", "新建MIDI音轨", sTrackRegion);
            if (File == null)
                return;

            // Refuses before the instrument dialog opens once 15 MIDI tracks exist, so the 16th is
            // never created.
            if (File.MIDITracks.Count >= 15)
            {
                KMessageBox.Show("目前最多只支持15个MIDI轨", "歌叽歌叽", KMessageBox.Button.OK);
                return;
            }

            //插入的乐器Track默认是钢琴
            InstrumentsSelect instrumentsSelectForm = new InstrumentsSelect(0, "");
            instrumentsSelectForm.WindowStartupLocation = WindowStartupLocation.CenterOwner;
            instrumentsSelectForm.Owner = Main;
            
            MIDITrack track;
            if (instrumentsSelectForm.ShowDialog() == true)
            {
                // CreateMIDITrack may return null, in which case nothing is added and no message
                // is shown.
                track = File.CreateMIDITrack();
                if (track != null)
                {
                    // program_ and name_ come from the dialog and are applied before AddMIDITrack,
                    // so the track enters the project already configured.
                    track.Program = instrumentsSelectForm.program_;
                    track.SetTrackName(instrumentsSelectForm.name_); // 获取音轨名称
                    File.AddMIDITrack(track);
                }
            }
        }

        private void AddBeatTrack(object parameter)
        {
            string sTrackRegion = "顶部功能";
            if (parameter != null && parameter is string && (string)parameter == "TrackView")
            {
                sTrackRegion = "音轨区";
            }
            Statistics.StatisticsService.GetInstance().Post(StatisticsID.InserBeatTrackMenuClick, "点击", "插入打击乐", sTrackRegion);
            if (File == null)
                return;

            // A null result is taken to mean a percussion track already exists, which is what the
            // message reports. Channel 9, counted from zero, is the General MIDI percussion
            // channel.
            MIDITrack track = File.CreateChannel9MIDITrack();
            if (track != null)
            {
                File.AddMIDITrack(track);
            }
            else
            {
                KMessageBox.Show("已有打击乐音轨", "歌叽歌叽", KMessageBox.Button.OK);
            }
        }

        private bool Paste_CanExecute(object sender)
        {
            // Enabled only while the clipboard holds data in the beat-item format that
            // Copy_Executed writes.
            return ClipbordUtilities.CheckClipboardDataIsBeatItem();
        }

        private bool Cut_CanExecute(object sender)
        {
            // Checks ProjectType directly instead of IsAIProject. Cut and Copy both need at least
            // one selected item.
            if (File.Setting.ProjectType == ProjectType.AI)
                return false;
            return Grid.model.GetSelectedCount() > 0;
        }

        private bool Delete_CanExecute(object sender)
        {
            // Unlike Cut, Delete has no AI-project restriction; it only needs a selection.
            return Grid.model.GetSelectedCount() > 0;
        }

        private bool Undo_CanExecute(object sender)
        {
            return File != null && File.CanUndo;
        }

        private bool Redo_CanExecute(object sender)
        {
            return File != null && File.CanRedo;
        }

        private bool PlayPause_CanExecute(object sender)
        {
            // Play, Stop and both audio exports all depend on the player's IsReady flag.
            return PlaybackControl.Get().IsReady;
        }

        private bool Stop_CanExecute(object sender)
        {
            return PlaybackControl.Get().IsReady;
        }

        private bool ExportMIDITrackToMIDI_CanExecute(object sender)
        {
            // The export commands stay disabled while the matching track group holds no beat
            // items.
            return File != null && !File.IsMIDITracksBeatItemsEmpty;
        }

        private bool ExportSingerTrackToMIDI_CanExecute(object sender)
        {
            return File != null && !File.IsSingerTracksBeatItemsEmpty;
        }

        private bool ExportLyric_CanExecute(object sender)
        {
            var track = GetCurrentTrack() as SingerTrack;
            // Mirrors the fallback in ExportLyric_Executed: when the selection is not a singer
            // track but the project has exactly one, that track is used.
            if(track == null && File.SingerTracks.Count == 1)
            {
                track = File.SingerTracks[0];
            }
            return track != null && track.Items.Count > 0;
        }

        private bool ExportWav_CanExecute(object sender)
        {
            return PlaybackControl.Get().IsReady;
        }

        private bool Midi_Mode_CanExecute(object sender)
        {
            return MidiInput.Get().Input != null;
        }

        private void NewProject_Executed(object sender)
        {
            if (File == null)
                return;

            //新建项目代表数据区都清除，此时是否需要保存
            if (!File.RequestToSave(String.Empty))
            {
                return;
            }

            // ResetState follows so window state tied to the old project does not carry over into
            // the new one.
            File.NewProject();
            ResetState();
        }

        private void OpenProject_Executed(object sender)
        {
            if (File == null)
                return;

            //打开项目代表当前项目数据区都清除，此时是否需要保存
            if (!File.RequestToSave(String.Empty))
            {
                return;
            }

            // OpenFile without a path lets the file object pick the file itself; ResetState runs
            // afterwards whether or not a file was chosen.
            File?.OpenFile();

            ResetState();
        }

        private void Save_Executed(object sender)
        {
            File?.Save();
        }

        private void SaveAs_Executed(object sender)
        {
            File?.SaveAs();
        }
        private void OpenHistoryProject_Executed(object sender)
        {
            if (File == null)
                return;

            //打开项目代表当前项目数据区都清除，此时是否需要保存
            if (!File.RequestToSave(String.Empty))
            {
                return;
            }
            // The path arrives as the CommandParameter set in UpdateHistoryMenuItems. A failed
            // open shows the path, and ResetState still runs.
            string projectPath = sender as string;
            if (!File.OpenFile(projectPath))
            {
                KMessageBox.Show("打开项目文件出错：" + (sender != null ? sender.ToString() : null));
            }

            ResetState();
        }

        private void Exit_Executed(object sender)
        {
            Window mainWindow = Application.Current.MainWindow;
            // Closes through Window.Close, so the window's own closing logic decides what happens
            // to unsaved work.
            mainWindow.Close();
        }

        private void Cut_Executed(object sender)
        {
            // Copies before deleting, because DelSelected clears the selection that the copy
            // reads.
            Copy_Executed(sender);
            Grid.model.DelSelected();
        }

        private void Copy_Executed(object sender)
        {
            ClipbordUtilities.SetBeatItemsToClipboard(Grid.model.GetSelectBeatItems());
        }

        private void Paste_Executed(object sender)
        {
            // Returns null when the clipboard has no beat items, and then nothing is pasted.
            List<BeatItem> beats = ClipbordUtilities.GetBeatItemsFromClipboard();
            if (beats != null && File != null)
            {
                //查看当前的编辑区开始绝对位置
                double x = Grid.model.AutoLeft(Main.NoteCanvasScrollViewer.HorizontalOffset);
                //多出来一个编辑区位置，作为放置的开始位置
                x += Grid.model.m_editWidth;
                //获取时间刻度
                long cur_tick = Grid.model.GetLocateTick(x);

                #region Calculate the minimum starttime from a group items
                // Finds the earliest start tick among the copied items; the i == 0 test seeds it
                // with the first item's value.
                long copyOffsetTicks = 0;
                for (int i = 0; i < beats.Count; i++)
                {
                    if ((i == 0) || (copyOffsetTicks > beats[i].StartTick))
                    {
                        copyOffsetTicks = beats[i].StartTick;
                    }
                }
                #endregion

                // Shifts the whole group so its earliest item lands on cur_tick while relative
                // spacing is kept. Items at 480 and 960 pasted at cur_tick 1920 get offset 1440
                // and land at 1920 and 2400.
                long offset = cur_tick - copyOffsetTicks; //计算粘贴开始位置，和被拷贝内容开始位置之差，作为内容平移间隔
                
                List<BeatItem> items = new List<BeatItem>();
                for (int i = 0; i < beats.Count; i++)
                {
                    // CreateBeatItem is used only to get a fresh ID; the created item itself is
                    // discarded.
                    BeatItem o = File.CreateBeatItem();
                    BeatItem fy_beat_item = beats[i];
                    fy_beat_item.ID = o.ID;
                    // Items are changed in place. They are fresh objects read from the clipboard,
                    // so the clipboard content itself stays the same for a later paste.
                    fy_beat_item.StartTick += offset;
                    items.Add(fy_beat_item);
                }

                //拷贝到剪切板时，ID可能冲突，统一替换為新的ID
                File.AddBeatItems(CurrentTrackID, items);

                //粘贴后直接选中所有粘贴项
                Grid.model.ReSelectItems(items);
            }
        }

        private void Delete_Executed(object sender)
        {
            //统一的删除以后放到model里面做
            Grid.model.DelSelected();
        }

        private void Undo_Executed(object sender)
        {
            File?.Undo();
        }

        private void Redo_Executed(object sender)
        {
            File?.Redo();
        }

        private void LoadAccompaniment_Executed(object parameter)
        {
            string sTrackRegion = "顶部功能";
            if(parameter != null && parameter is string && (string)parameter == "TrackView")
            {
                sTrackRegion = "音轨区";
            }
            Statistics.StatisticsService.GetInstance().Post(StatisticsID.InserAccTrackMenuClick, "点击", "插入伴奏", sTrackRegion);
            System.Windows.Forms.OpenFileDialog openFileDialog = new System.Windows.Forms.OpenFileDialog();
            // The filter also accepts .mid files, so a MIDI file can be chosen as an
            // accompaniment.
            openFileDialog.Filter = "音频文件|*.mp3;*.wav;*.mid|All Files (*.*)|*.*";
            openFileDialog.FilterIndex = 1;

            if (openFileDialog.ShowDialog() != System.Windows.Forms.DialogResult.OK)
                return;

            // A non-empty result from AddAccompaniment is treated as success and triggers a second
            // statistic that carries the chosen path under svar2.
            string result = File.AddAccompaniment(openFileDialog.FileName);
            if (!String.IsNullOrEmpty(result))
            {
                Dictionary<string, string> dic = new Dictionary<string, string>();
                dic["svar2"] = openFileDialog.FileName;
                StatisticsService.GetInstance().Post(StatisticsID.InserAccCommandSucess, "插入伴奏成功", "插入伴奏", sTrackRegion, dic);
            }
        }

        private void LoadMidi_Executed(object parameter)
        {
            string sTrackRegion = "顶部功能";
            if (parameter != null && parameter is string && (string)parameter == "TrackView")
            {
                sTrackRegion = "音轨区";
            }
            Statistics.StatisticsService.GetInstance().Post(StatisticsID.InserMIDITrackMenuClick, "点击", "插入MIDI", sTrackRegion);
            if (File == null || String.IsNullOrEmpty(CurrentTrackID))
                return;

            string trackID = CurrentTrackID;
            bool empty = true;
            // Searches singer tracks and then MIDI tracks for the selected ID. If it is in
            // neither, empty stays true and no overwrite prompt appears.
            foreach (var track in File.SingerTracks)
            {
                if (track.TrackID == trackID)
                {
                    empty = track.Items.Count == 0;
                    break;
                }
            }

            foreach(var track in File.MIDITracks)
            {
                if (track.TrackID == trackID)
                {
                    empty = track.Items.Count == 0;
                    break;
                }
            }

            if (!empty)
            {
                // Any answer other than 0 from KMessageBox cancels, so 0 is the confirming button.
                if (KMessageBox.Show("插入MIDI乐谱会覆盖当前音轨的乐谱，是否继续？", "注意", KMessageBox.Button.YesNo) != 0)
                    return;
            }

            File?.LoadMidi(trackID);
            ResetState();
        }

        private void ImportMIDI_Executed(object parameter)
        {
            string sTrackRegion = "顶部功能";
            if (parameter != null && parameter is string && (string)parameter == "TrackView")
            {
                sTrackRegion = "音轨区";
            }
            Statistics.StatisticsService.GetInstance().Post(StatisticsID.InserMIDITrackMenuClick, "点击", "导入MIDI", sTrackRegion);
            if (File == null)
                return;

            // ResetState runs only when ImportMidi reports success, so a cancelled import leaves
            // the window state as it was.
            if (File.ImportMidi())
            {
                ResetState();
            }
        }

        private void ImportToneOrigins_Executed(object sender)
        {
            if (File == null)
                return;

            OpenFileDialog openFileDialog = new OpenFileDialog();
            openFileDialog.Filter = "Json Files (*.json)|*.json|All Files (*.*)|*.*";
            openFileDialog.FilterIndex = 1;
            if (!openFileDialog.ShowDialog().GetValueOrDefault())
                return;

            try
            {
                // The JSON becomes a map from track ID to a sorted list of value pairs. Any load
                // or import exception is shown to the user instead of propagating.
                SortedList<string, SortedList<double, double>> toneOrigins = CommandDataSerialize.LoadToneOrigins(openFileDialog.FileName);
                Main.toneEdit.ToneOriginsImport(toneOrigins);
            }
            catch (Exception ex)
            {
                KMessageBox.Show(ex.Message);
            }
        }

        /// <summary>
        /// Handles four player states. Playing pauses. An already opened result or the piano mode
        /// seeks to the selector position and plays. Otherwise new audio must be synthesised first:
        /// after validation, the two-stage VirtualSinger request runs, and
        /// OnVSingerDataFinishedOnPlay starts playback when it completes.
        /// </summary>
        private void PlayPause_Executed(object sender)
        {
            var player = PlaybackControl.Get();
            if (player != null)
            {
                if (player.IsPlaying)
                {
                    player.Pause();
                    return;
                }
                else if(player.IsOpened)
                {
                    player.Seek(SelectorController.GetInstence().CurrentTimeSpan());
                    player.Play();
                }
                else if (player.IsPiano)
                {
                    //虽然没有过载，但也当做需要过载的情况来处理
                    player.Seek(SelectorController.GetInstence().CurrentTimeSpan());
                    player.Play();
                }
                else
                {
                    // VerifyValidity(true) must pass before any synthesis request; when it fails,
                    // nothing plays.
                    if (Grid.model.VerifyValidity(true) == true)
                    {
                        TimeSpan? begin = null;
                        TimeSpan? end = null;
                        // Only loop mode limits synthesis to the loop range. Otherwise both bounds
                        // stay null and the whole project is synthesised.
                        if (player.Loop)
                        {
                            begin = player.LoopBegin;
                            end = player.LoopEnd;
                        }
                        VirtualSinger.Get().RequestPitchLineBeforeVSingerData(player.File.GetCommandData(), 
                            begin, end, player.File.SynMode, OnVSingerDataFinishedOnPlay);

                    }
                }

            }
        }

        private void ExportJson_Executed(object sender)
        {
            // Passes the tone editor's final per-track pitch lists to File.SaveJsonFile, which
            // handles the output itself.
            SortedList<string, SortedList<double, double>> ret =Main.toneEdit.GetTonesFinallist();
            
            File.SaveJsonFile(ret);

        }

        private void About_Executed(Object sender)
        {
            new AboutForm { Owner = Application.Current.MainWindow }.ShowDialog();
        }

        private void ViewHelp_Executed(object sender)
        {
            Main.HelpMode();
        }

        private void ViewExample_Executed(object sender)
        {
            Main.GuideMode();
        }

        private void Update_Excuted(object sender)
        {
            new components.UpgradeForm()
            {
                WindowStartupLocation = WindowStartupLocation.CenterOwner,
                Owner = Application.Current.MainWindow
            }.ShowDialog();
        }

        private void Feedback_Executed(object sender)
        {
            new FeedBack()
            {
                WindowStartupLocation = WindowStartupLocation.CenterOwner,
                Owner = Application.Current.MainWindow
            }.ShowDialog();
        }

        private void ToggleLoopPlay_Executed(object sender)
        {
            // Flips the loop flag; PlayPause_Executed reads it later to decide the synthesis
            // range.
            PlaybackControl.Get().Loop = !PlaybackControl.Get().Loop;
        }

        private void Stop_Executed(object sender)
        {
            PlaybackControl.Get().Stop();
        }

        private async Task<bool> OnVSingerDataFinishedFromExport(bool success, string file_path, AudioFileMixer.OutputType type, bool auto_close_when_success)
        {
            // A failed synthesis returns false without mixing. Otherwise the result is whatever
            // MixAllChannelFile returns, with the main window passed as the owner.
            if (!success)
                return false;
            //如果需要导出wav，这里做一下查询
            return await PlaybackControl.Get().MixAllChannelFile(Main, file_path, type, auto_close_when_success);
        }

        /// <summary>
        /// Rebases a line so its units use times relative to the line start. With units starting at
        /// 1000 and 1500 ms, the last lasting 400 ms, the line starts at 1000, lasts 1500 + 400 -
        /// 1000 = 900, and the units become 0 and 500. A line with no units is left unchanged.
        /// </summary>
        private void UpdateLyricLineStartTime(LyricLine current_line)
        {
            if (current_line.GetUnitCount() > 0)
            {
                LyricUnit begin = current_line.GetUnit(0);
                LyricUnit end = current_line.GetUnit(current_line.GetUnitCount() - 1);
                current_line.SetStartTime(begin.StartTime);
                current_line.SetDuration(end.StartTime + end.Duration - begin.StartTime);
                int totalOffset = begin.StartTime;
                for (int i = 0; i < current_line.GetUnitCount(); ++i)
                {
                    var unit = current_line.GetUnit(i);
                    unit.StartTime -= totalOffset;
                }
            }
        }

        private async void ExportLyric_Executed(object sender)
        {
            // Uses the same track fallback as ExportLyric_CanExecute, and returns when there is
            // still no singer track or it has no items.
            var track = GetCurrentTrack() as SingerTrack;
            if (track == null && File.SingerTracks.Count == 1)
            {
                track = File.SingerTracks[0];
            }
            if (null == track || track.Items.Count <= 0)
                return;


            SaveFileDialog saveFileDialog = new SaveFileDialog();
            saveFileDialog.Filter = "酷狗歌词 (*.krc)|*.krc|LRC 歌词 (*.lrc)|*.lrc";
            saveFileDialog.FilterIndex = 1;
            saveFileDialog.FileName = Path.GetFileNameWithoutExtension(File.FilePath);
            if (!saveFileDialog.ShowDialog().GetValueOrDefault())
                return;

            List<BeatItem> list = track.Items.ToList<BeatItem>();
            // Works on a sorted copy so the track's own item order is left unchanged.
            list.Sort((BeatItem a, BeatItem b)=> {
                return (int)(a.StartTick - b.StartTick);
            });
            LyricParser parser = new LyricParser();
            string songName = "歌叽歌叽";
            if (!string.IsNullOrEmpty(File.FilePath))
            {
                songName = Path.GetFileNameWithoutExtension(File.FilePath);
            }
            parser.SetSong(songName);
            parser.SetSinger(SingerList.Get().GetSinger(track.Name).DisplayName);
            parser.SetPersonalData("歌叽歌叽");
            // The song duration is taken from the end of the item with the latest start tick.
            long duration = list.Last().StartTick + list.Last().Duration;
            // Converts ticks to real time through the project tempo map; dividing microseconds by
            // 1000 gives milliseconds.
            long totalMs = TimeConverter.ConvertTo<MetricTimeSpan>(duration, File.TempoMap).TotalMicroseconds / 1000;
            parser.SetDuration((int)totalMs);
            LyricLine current_line = null;
            LyricUnit current_unit = null;
            foreach (var item in list)
            {
                if(!String.IsNullOrWhiteSpace(item.Lyric))
                {
                    long startMS = TimeConverter.ConvertTo<MetricTimeSpan>(item.StartTick, File.TempoMap).TotalMicroseconds / 1000;
                    long endMS = TimeConverter.ConvertTo<MetricTimeSpan>(item.StartTick + item.Duration, File.TempoMap).TotalMicroseconds / 1000;
                    // A newline anywhere in an item's lyric closes the current line after that
                    // item is handled.
                    bool isLineEnd = item.Lyric.Contains("\n");
                    // A lyric starting with '-' adds no new unit. It stretches the previous unit
                    // to end at this item's end, so a unit at 1000 ms extended by an item ending
                    // at 2200 ms gets a duration of 1200.
                    if (item.Lyric.Length > 0 && item.Lyric[0] == '-')
                    {
                        //代表着前一歌词需要补充延长
                        if(current_unit != null)
                        {
                            current_unit.Duration = (int)(endMS - current_unit.StartTime);
                        }
                        //接着连续的' -'
                        if (null == current_line)
                        {
                            // A '-' item with no open line is skipped entirely, newline included,
                            // because there is no line to close.
                            continue;
                        }
                    }
                    else
                    {
                        if (null == current_line)
                        {
                            current_line = new LyricLine();
                        }
                        current_unit = new LyricUnit();
                        // Line breaks are removed from the displayed text; their only role is the
                        // line-end flag computed above.
                        current_unit.Text = Regex.Replace(item.Lyric, "([\\r\\n])", "");
                        current_unit.StartTime = (int)startMS;
                        current_unit.Duration = (int)(endMS - startMS);
                        current_line.AddUnit(current_unit);
                    }
                    if (isLineEnd)
                    {
                        UpdateLyricLineStartTime(current_line);
                        parser.AddLine(current_line);
                        current_line = null;
                    }
                }
            }
            // Flushes a trailing line whose last item had no newline, so the final lyrics are not
            // lost.
            if (current_line != null)
            {
                UpdateLyricLineStartTime(current_line);
                parser.AddLine(current_line);
                current_line = null;
            }

            // Only an exact ".krc" extension selects the KRC writer; any other extension is
            // written as LRC, with false passed as its second argument.
            string ext = Path.GetExtension(saveFileDialog.FileName);
            using (FileStream file = System.IO.File.Create(saveFileDialog.FileName))
            {
                if (ext == ".krc")
                {
                    await parser.SaveAs(file);
                }
                else
                {
                    await parser.SaveLrcFile(file, false);
                }
            }
        }

        /// <summary>
        /// The file dialog runs before validation, so the user picks a path even if validation then
        /// stops the export. Null bounds request synthesis of the whole project, and the callback
        /// mixes every channel into the chosen file.
        /// </summary>
        private void ExportWav_Executed(object sender)
        {
            SaveFileDialog saveFileDialog = new SaveFileDialog();
            saveFileDialog.Filter = "Wav Files (*.wav)|*.wav|All Files (*.*)|*.*";
            saveFileDialog.FilterIndex = 1;
            saveFileDialog.FileName = Path.GetFileNameWithoutExtension(File.FilePath);
            if (!saveFileDialog.ShowDialog().GetValueOrDefault())
                return;

            PlaybackControl player = PlaybackControl.Get();
            if (player != null && Grid.model.VerifyValidity(true) == true)
            {
                VirtualSinger.Get().RequestPitchLineBeforeVSingerData(player.File.GetCommandData(), 
                    null, null, player.File.SynMode, (bool success, string path) => {
                        OnVSingerDataFinishedFromExport(success, saveFileDialog.FileName, AudioFileMixer.OutputType.WAV, false);
                    });
            }
        }

        private void ExportMP3_Executed(object sender)
        {
            SaveFileDialog saveFileDialog = new SaveFileDialog();
            saveFileDialog.Filter = "MP3 Files (*.mp3)|*.mp3|All Files (*.*)|*.*";
            saveFileDialog.FilterIndex = 1;
            saveFileDialog.FileName = Path.GetFileNameWithoutExtension(File.FilePath);
            if (!saveFileDialog.ShowDialog().GetValueOrDefault())
                return;
            PlaybackControl player = PlaybackControl.Get();
            if (player != null && Grid.model.VerifyValidity(true) == true)
            {
                // Same flow as the WAV export, except the callback asks the mixer for MP3 output.
                VirtualSinger.Get().RequestPitchLineBeforeVSingerData(player.File.GetCommandData(), 
                    null, null, player.File.SynMode, (bool success, string path) => {
                        OnVSingerDataFinishedFromExport(success, saveFileDialog.FileName, AudioFileMixer.OutputType.MP3, false);
                    });
            }
        }

        private void ExportSingerTrackToMIDI_Executed(object sender)
        {
            if (File == null)
                return;

            SaveFileDialog saveFileDialog = new SaveFileDialog();
            saveFileDialog.Filter = "MIDI Files (*.mid)|*.mid|All Files (*.*)|*.*";
            saveFileDialog.FilterIndex = 1;
            saveFileDialog.FileName = Path.GetFileNameWithoutExtension(File.FilePath);
            if (!saveFileDialog.ShowDialog().GetValueOrDefault())
                return;

            // Uses the project tempo map and the fixed ticks-per-quarter-note division, so tick
            // positions in the file match those in the project.
            MidiPlayback.ExportTracksToFile(File.SingerTracks, File.TempoMap, new TicksPerQuarterNoteTimeDivision(MusicScoreFile.TicksPerQuarterNote), saveFileDialog.FileName);
        }

        private void ExportMIDITrackToMIDI_Executed(object sender)
        {
            if (File == null)
                return;

            SaveFileDialog saveFileDialog = new SaveFileDialog();
            saveFileDialog.Filter = "MIDI Files (*.mid)|*.mid|All Files (*.*)|*.*";
            saveFileDialog.FilterIndex = 1;
            saveFileDialog.FileName = Path.GetFileNameWithoutExtension(File.FilePath);
            if (!saveFileDialog.ShowDialog().GetValueOrDefault())
                return;

            // Same export as for singer tracks, applied to the MIDI tracks.
            MidiPlayback.ExportTracksToFile(File.MIDITracks, File.TempoMap, new TicksPerQuarterNoteTimeDivision(MusicScoreFile.TicksPerQuarterNote), saveFileDialog.FileName);
        }

        //在发布作品的时候需要上传统计信息
        private void OnPublishOpusStat(StatisticsID id, string b, string ft, string ivar1, string fs)
        {
            // Empty fs and ivar1 values are left out of the dictionary, and the region argument is
            // always null for publish statistics.
            var dic = new Dictionary<string, string>();
            if (!string.IsNullOrEmpty(fs))
                dic.Add("fs", fs);
            if (!string.IsNullOrEmpty(ivar1))
                dic.Add("ivar1", ivar1);
            StatisticsService.GetInstance().Post(id, b, ft, null, dic);
        }

        private void OnPublicOpus(object sender)
        {
            // The statistic records "2" for AI projects and "1" for the rest, and
            // OnUserChangedStatusChanged uses the same codes later.
            string ai_mode = File.IsAIProject ? "2" : "1";
            OnPublishOpusStat(StatisticsID.PublishOpus, "点击", "发布作品", ai_mode, null);
            //判断登录态
            UserManager.Get().ShowLoginFormIfNeed(OnUserChangedStatusChanged);
        }

        /// <summary>
        /// Runs after login. It validates, asks for confirmation in PublishForm, then starts
        /// synthesis, mixes to a temporary MP3, uploads it and publishes. A failed login, a missing
        /// user or a failed validation ends it quietly. The modal GlobalTips dialog at the end
        /// blocks here while the callbacks run, and its result drives cancellation.
        /// </summary>
        private void OnUserChangedStatusChanged(bool result, int error_code, string error, UserInfo user_info)
        {
            if (!result || null == user_info)
                return;
            string ai_mode = File.IsAIProject ? "2" : "1";
            //弹窗提醒发布的相关规则，以及说明发布后的去向
            var player = PlaybackControl.Get();
            if (player == null || Grid.model.VerifyValidity(true) != true)
                return;

            var form = new PublishForm();
            if(form.ShowDialog() != true)
                return;

            //由于前面进行了音符有效性验证，这里就不进行了
            var cancellation = new System.Threading.CancellationTokenSource();

            OnPublishOpusStat(StatisticsID.PublishOpusConfirm,
                "点击", "确认发布作品", ai_mode, null);

            // The tips dialog cannot be closed by the user until the flow restores it after
            // ShowDialog returns.
            GlobalTips.Get().SetCanClose(false);
            //发布作品
            var dispatcher = Dispatcher.CurrentDispatcher;
            VirtualSinger.Get().RequestPitchLineBeforeVSingerData(player.File.GetCommandData(), null, null, player.File.SynMode, (bool success, string path) => {
                dispatcher.Invoke(async () => {
                    if(success)
                    {
                        // GetTempFileName creates an empty file to reserve a unique name. The file
                        // is deleted and the name is given an .mp3 extension for the mixer output;
                        // an IOException during the delete is ignored.
                        string reserved_temp_file = System.IO.Path.GetTempFileName();
                        try { System.IO.File.Delete(reserved_temp_file); } catch (IOException) { }
                        string exp_temp_file = System.IO.Path.ChangeExtension(reserved_temp_file, ".mp3");
                        GlobalTips.Get().UpdateTips("正在发布作品，请稍候...");
                        ulong task_id = GlobalTips.Get().IncreaseTask();
                        // A false return means the mix did not start, and the tips dialog is
                        // closed at once. Otherwise the completion callback drives the upload.
                        if (!await PlaybackControl.Get().AsyncMixAllChannelFile(exp_temp_file, AudioFileMixer.OutputType.MP3, cancellation, (bool async_mix_result)=> {
                            dispatcher.Invoke(async () => {
                                // A cancellation during mixing drops the result without uploading
                                // or showing any message.
                                if (cancellation.IsCancellationRequested) 
                                    return;
                                //上传导出的作品
                                if (async_mix_result)
                                {
                                    if (null == uploader_)
                                        uploader_ = new Uploader();

                                    FileInfo fi = new FileInfo(exp_temp_file);
                                    // The lowercase MD5 of the file becomes the upload name, so
                                    // identical audio always gets the same name.
                                    var md5 = MD5Util.GetMD5HashFromFile(exp_temp_file).ToLower();
                                    string file_name = md5 + ".mp3"; //ugc server need mp3 extention
                                    UploadFileInfo ufi = new UploadFileInfo();
                                    ufi.filepath = exp_temp_file;
                                    ufi.filename = file_name;
                                    ufi.hash = md5;
                                    ufi.ext = fi.Extension.Replace(".", "");
                                    ufi.filesize = fi.Length;

                                    //带上传提示
                                    string fid = await uploader_.UploadFileWithWaitingTips(UserManager.Get().GetCurrentUser(), "vsingeraudio", ufi);
                                    // The temporary MP3 is deleted once the upload returns,
                                    // whether or not it succeeded.
                                    try { System.IO.File.Delete(exp_temp_file); } catch (IOException) { }
                                    // A cancellation during the upload closes the tips and stops
                                    // before publishing.
                                    if (GlobalTips.Get().IsTaskCancelled(task_id))
                                    {
                                        GlobalTips.Get().ForceClose();
                                        return;
                                    }

                                    // A null file ID means the upload failed; otherwise the opus
                                    // is published with the title and description from the form,
                                    // and OnPublishOpusFinished handles the result.
                                    if (fid != null)
                                    {
                                        await UserManager.Get().PublishUserOpus(player.File.GetCommandData(), form.GetOpusTitle(), form.GetOpusDesc(),
                                            fid, OnPublishOpusFinished);
                                    }
                                    else
                                    {
                                        GlobalTips.Get().ForceClose();
                                        OnPublishOpusStat(StatisticsID.PublishOpusResult, "统计", "发布作品结果", null, "失败:上传文件失败");
                                        KMessageBox.Show("网络不稳定，发布失败，请检查网络后重试");
                                    }
                                }
                                else
                                {
                                    GlobalTips.Get().ForceClose();
                                    OnPublishOpusStat(StatisticsID.PublishOpusResult, "统计", "发布作品结果", null, "失败:导出作品失败");
                                    KMessageBox.Show("导出作品失败，请稍后重试");
                                }
                            });
                        }))
                        {
                            GlobalTips.Get().ForceClose();
                        }

                    }
                    else
                    {
                        GlobalTips.Get().ForceClose();
                        OnPublishOpusStat(StatisticsID.PublishOpusResult, "统计", "发布作品结果", null, "失败:合成作品失败");
                        KMessageBox.Show("合成作品失败，请稍后重试");
                    }
                });
            });

            // Blocks while the publish callbacks run through the dispatcher; a true result means
            // the user cancelled, and the token is signalled. Closability and the tips state are
            // restored after any outcome.
            var dlg = GlobalTips.Get().ShowDialog();
            if (true == dlg)
            {
                cancellation.Cancel();
            }
            GlobalTips.Get().SetCanClose(true);
            GlobalTips.Get().Reset();
        }

        private void OnPublishOpusFinished(bool publish_result, int code, string tips, JObject data)
        {
            // The tips dialog is closed first, so the result message appears without it.
            GlobalTips.Get().ForceClose();
            
            // A null data object counts as failure and the statistic records the error code; any
            // non-null data counts as success.
            OnPublishOpusStat(StatisticsID.PublishOpusResult, "统计", "发布作品结果", null, null == data ? "失败:" + code : "成功");

            if (null == data)
            {
                //系统错误
                KMessageBox.Show(0 < code ? UserOpus.GetUGCPublishErrorMsg(code) + " " + code : "网络不稳定，发布失败，请检查网络后重试");
                return;
            }
            KMessageBox.Show("作品审核中，审核结果请留意发布记录");
        }

        private bool LoadCappellaAudio_CanExecute(object sender)
        {
            var track = GetCurrentTrack();
            // Only singer tracks can take a cappella audio; the same rule is checked again inside
            // the handler.
            return track != null && track.Type == TrackType.Singer;
        }

        private async void LoadCappellaAudio_Executed(object sender)
        {
            var track = GetCurrentTrack();
            if (track == null || track.Type != TrackType.Singer)
                return;

            OpenFileDialog openFileDialog = new OpenFileDialog();
            openFileDialog.Filter = "Json Files (*.json)|*.json|All Files (*.*)|*.*";
            openFileDialog.FilterIndex = 1;
            if (!openFileDialog.ShowDialog().GetValueOrDefault())
                return;

            // The selected file is sent to CappellaAudio with an empty first argument, and the
            // returned content is parsed into beat items and a final pitch list.
            string content = await CappellaAudio.RequestBeatItems("", openFileDialog.FileName);
            List<BeatItem> beats;
            List<double> finalList;
            if (CommandDataSerialize.CappellaAudioDataToBeatItems(content, File.TempoMap, out beats, out finalList))
            {

                SortedList<double, double> tones, pantones;
                // The pitch list is split into tones and pantones, and then the selected track's
                // items are replaced with the parsed data.
                Main.toneEdit.FinallistToTonePoints(finalList, out tones, out pantones);
                File.ResetSingerItems(track.TrackID, beats, tones, pantones);

                // The setting is written only when SynMode is not already 1, so an already
                // matching project gets no redundant settings change.
                var setting = File.Setting.Clone();
                //Fix UI empty
                if (setting.SynMode != 1)
                {
                    setting.SynMode = 1;

                    File.SetProjectSetting(setting);
                }

            }
            else
            {
                // A parse failure is only logged with the raw content; the track is left as it
                // was.
                Logger.Error("插入清唱音频文件数据解析失败：" + content);
            }
        }

        private void SaveCappellaAudio_Executed(object sender)
        {
            var track = GetCurrentTrack();
            if (track == null || track.Type != TrackType.Singer)
                return;

            SaveFileDialog saveFileDialog = new SaveFileDialog();
            saveFileDialog.Filter = "Json Files (*.json)|*.json|All Files (*.*)|*.*";
            saveFileDialog.FilterIndex = 1;
            if (!saveFileDialog.ShowDialog().GetValueOrDefault())
                return;

            // After validation, the two-stage request produces fresh pitch lines. The callback
            // saves the track's items with its pitch line, or with an empty list when the final
            // list has no entry for this track.
            if (Grid.model.VerifyValidity(true) == true)
            {
                VirtualSinger.Get().RequestPitchLineBeforeVSingerData(File.GetCommandData(), 
                    null, null, File.SynMode, (bool success, string path) => {
                        if (success)
                        {
                            SortedList<string, SortedList<double, double>> finallist = Main.toneEdit.GetTonesFinallist();
                            SortedList<double, double> tones = new SortedList<double, double>();
                            if (finallist != null && finallist.ContainsKey(track.TrackID))
                            {
                                tones = finallist[track.TrackID];
                            }
                            CommandDataSerialize.SaveCappellaAudioData(track as SingerTrack, tones, File.TempoMap, File.SynMode, saveFileDialog.FileName);
                        }
                    });
            }
        }

        private void AutoBreath_Executed(object sender)
        {
            Grid.model.AutoCreateBreath();
        }
        private bool AutoBreath_CanExecute(object sender)
        {
            var singer = Grid.model.GetSelectedSinger();
            // Automatic breath insertion needs a selected singer track.
            return singer != null && singer.type == TrackType.Singer;
        }

        private void AutoLeft_Executed(object sender)
        {
            Grid.model.AutoLeftSelected();
        }
        private bool AutoLeft_CanExecute(object sender)
        {
            // Moving needs at least one selected item, and the alignment commands below need at
            // least two.
            return Grid.model.GetSelectedCount() > 0;
        }

        private void AutoRight_Executed(object sender)
        {
            Grid.model.AutoRightSelected();
        }
        private bool AutoRight_CanExecute(object sender)
        {
            return Grid.model.GetSelectedCount() > 0;
        }

        private void AutoAlignLeft_Executed(object sender)
        {
            Grid.model.AutoAlignLeftSelected();
        }
        private bool AutoAlignLeft_CanExecute(object sender)
        {
            return Grid.model.GetSelectedCount() > 1;
        }

        private void AutoAlignRight_Executed(object sender)
        {
            Grid.model.AutoAlignRightSelected();
        }
        private bool AutoAlignRight_CanExecute(object sender)
        {
            return Grid.model.GetSelectedCount() > 1;
        }

        private bool SetReverb_CanExecuted(object sender)
        {
            var track = GetCurrentTrack();
            return track != null && track.Type == TrackType.Singer;
        }

        private void SetReverb_Executed(object sender)
        {
            // The parameter is the program name stored on the clicked menu item; the checks are
            // refreshed afterwards so exactly the applied program is marked.
            File?.SetEQ(CurrentTrackID, (string)sender);
            UpdateReverbMenuItems();
        }

        private void ChordSelect_Executed(object sender)
        {
            ChordsSelect d = new ChordsSelect();
            d.WindowStartupLocation = WindowStartupLocation.CenterOwner;
            d.Owner = Main;
            // Reads start bar, beat, denominator, step, chord type and hand choice from the
            // dialog. SelectedItem is cast straight to int, so those combo boxes must hold int
            // items.
            if (d.ShowDialog() == true)
            {
                var chordsList = d.GetChordsList();

                int bar = (int)d.bar_edit.Value; // 开始小节
                int beat = (int)d.beat_edit.Value; // 开始节拍
                int denominator = (int)d.denominator_edit.SelectedItem; // 节拍时值

                int step = (int)d.step_edit.SelectedItem; // 伴奏间隔拍数

                ChordsSelect.ChordType type = d.GetChordType();  // 使用独立贝斯/钢琴音轨

                int hand = (int)d.hand_edit.SelectedItem; // 使用单手、双手选项

                // Goes through the main window's grid model rather than Grid, so the chords land
                // in the grid that Main holds.
                Main.m_music_grid.model.AddChords(bar, beat, denominator, step, type, hand, chordsList);
            }
        }

        private void InstrumentSelect_Executed(object sender)
        {
            //在乐谱音轨位置不变的情况下，替换音轨的应用乐器
            InstrumentsSelect instrumentsSelectForm = new InstrumentsSelect(0, "");
            // The dialog gets the grid model so it can change the current track's instrument
            // itself; nothing is read back here.
            instrumentsSelectForm.model_ = Grid.model;
            instrumentsSelectForm.WindowStartupLocation = WindowStartupLocation.CenterOwner;
            instrumentsSelectForm.Owner = Main;
            instrumentsSelectForm.ShowDialog();
        }

        private void Solo_Executed(object sender)
        {
            // Passes true to Solo for the selected track ID.
            File.Solo(CurrentTrackID, true);
        }

        private void PlayAllTrack_Executed(object sender)
        {
            // Restores every track, not just muted ones, to the maximum master volume.
            foreach (var track in File.AllTracks)
            {
                File.SetMasterVolume(track.TrackID, StereoVolume.Max);
            }
        }

        private bool AccompanimentTemplate_CanExecute(object sender)
        {
            // Available only in AI projects; a null Setting disables the command.
            return File.Setting != null && File.Setting.ProjectType == ProjectType.AI;
        }

        private void AccompanimentTemplate_Executed(object sender)
        {
            AddAccompanimentTemplate(sender, null);
        }

        private void HomePage_Executed(object sender)
        {
            // Opens the fixed home page address through Process.Start.
            System.Diagnostics.Process.Start("https://homepage.example/index.html");
        }

        private void ReturnMain_Executed(object sender)
        {
            Main.ExitEditView();
        }

        private bool ReturnMain_CanExecute(object sender)
        {
            // Disabled while the window is in help mode.
            return !Main.IsInHelpMode();
        }

        /// <summary>
        /// Replaces an AI project's content with an accompaniment template. The project is reset,
        /// the template audio is added, tempo and time signature are set at tick 0, key and
        /// denominator are copied into the settings, and AI assist data goes on the first singer
        /// track. Non-AI projects return at once.
        /// </summary>
        public void AddAccompanimentTemplate(object sender, EventArgs e)
        {
            if (!File.IsAIProject)
                return;

            // Asks for confirmation when the project holds anything beyond one empty singer track,
            // or has any undo or redo history. A result of 0 means the user agreed.
            if (File.AllTracks.Count() != 1 || File.SingerTracks.Count != 1 || !File.IsBeatItemsEmpty || File.CanUndo || File.CanRedo)
            {
                KMessageBox messageBox = new KMessageBox("歌手音轨已有创作，更换伴奏模板将丢弃这些内容", "更换伴奏", KMessageBox.Button.YesNo)
                {
                    YesButtonContent = "更换伴奏",
                    NoButtonContent = "取消",
                    ButtonFlowDirection = FlowDirection.RightToLeft,
                    WindowStartupLocation = WindowStartupLocation.CenterOwner,
                    Owner = Application.Current.MainWindow
                };
                messageBox.ShowDialog();
                if (messageBox.result != 0)
                    return;
            }

            AccompanimentTemplateForm aiMusicMakerForm = new AccompanimentTemplateForm();
            aiMusicMakerForm.Init();
            aiMusicMakerForm.Owner = Application.Current.MainWindow;
            aiMusicMakerForm.ShowDialog();
            // A missing file or missing details from the template dialog ends the handler before
            // anything in the project changes.
            if (String.IsNullOrEmpty(aiMusicMakerForm.File) || aiMusicMakerForm.FileDetails == null)
                return;


            //还原到最初状态
            File.ResetProject(false);

            File.AddAccompaniment(aiMusicMakerForm.File);

            //支持模板设置默认速度
            TempoMapManager manager = new Melanchall.DryWetMidi.Interaction.TempoMapManager(new TicksPerQuarterNoteTimeDivision(MusicScoreFile.TicksPerQuarterNote));
            // Tempo and time signature are both placed at tick 0, so they apply to the whole song.
            manager.SetTempo(0, aiMusicMakerForm.FileDetails.Tempo);
            manager.SetTimeSignature(0, aiMusicMakerForm.FileDetails.TimeSignature);
            File.SetTempoMap(manager.TempoMap);

            //修改曲调、拍号，由现有的逻辑来保证，这里总是在第一个音轨加设置
            ProjectSetting newSetting = File.Setting.Clone() ?? new ProjectSetting();
            newSetting.No1KeyName = aiMusicMakerForm.FileDetails.No1KeyName;
            newSetting.Denominator = aiMusicMakerForm.FileDetails.Denominator;
            File.SetProjectSetting(newSetting);

            // Runs after SetTempoMap, so the template's start time is converted to ticks with the
            // template's own tempo.
            long startTime = TimeConverter.ConvertFrom((MetricTimeSpan)aiMusicMakerForm.FileDetails.StartTime, File.TempoMap);

            // The first singer track must exist, because TrackID is read from FirstOrDefault
            // without a null check.
            File.SetAIAssistInfo(File.SingerTracks.FirstOrDefault().TrackID, new AIAssistInfo(startTime, newSetting.No1KeyName, aiMusicMakerForm.FileDetails.Tonics, aiMusicMakerForm.FileDetails.Sections));

            // Reapplies the current command data with true as the second argument after all the
            // edits above.
            File.ResetCommandData(File.GetCommandData(), true);
        }
        public void OnProjectTypeChanged(object sender, ProjectType type)
        {
            // Choosing the type the project already has does nothing.
            if (type == File.Setting.ProjectType)
                return;

            //是否需要清理现有的数据
            if (!File.IsAIProject && File.AllTracks.Count() != 1 || File.SingerTracks.Count != 1 || !File.IsBeatItemsEmpty)
            {
                // Asks before discarding existing content; any result other than 0 keeps the
                // current type.
                KMessageBox messageBox = new KMessageBox("原模式已有了创作内容，切换模式后将会全部丢弃这些内容", "切换模式", KMessageBox.Button.YesNo)
                {
                    YesButtonContent = "切换模式",
                    NoButtonContent = "取消",
                    ButtonFlowDirection = FlowDirection.RightToLeft,
                    WindowStartupLocation = WindowStartupLocation.CenterOwner,
                    Owner = Application.Current.MainWindow
                };
                messageBox.ShowDialog();
                if (messageBox.result != 0)
                    return;
            }

            ProjectSetting newSetting = File.Setting.Clone() ?? new ProjectSetting();
            newSetting.ProjectType = type;
            if (type == ProjectType.AI)
            {
                AccompanimentTemplateForm aiMusicMakerForm = new AccompanimentTemplateForm();
                aiMusicMakerForm.Init();
                aiMusicMakerForm.Owner = Application.Current.MainWindow;
                aiMusicMakerForm.ShowDialog();
                if (String.IsNullOrEmpty(aiMusicMakerForm.File) || aiMusicMakerForm.FileDetails == null)
                    return;

                //还原到最初状态
                Main.ChnageProjectType(type);
                File.SetProjectSetting(newSetting);
                File.ResetProject(false);

                File.AddAccompaniment(aiMusicMakerForm.File);

                //支持模板设置默认速度
                TempoMapManager manager = new Melanchall.DryWetMidi.Interaction.TempoMapManager(new TicksPerQuarterNoteTimeDivision(MusicScoreFile.TicksPerQuarterNote));
                manager.SetTempo(0, aiMusicMakerForm.FileDetails.Tempo);
                manager.SetTimeSignature(0, aiMusicMakerForm.FileDetails.TimeSignature);
                File.SetTempoMap(manager.TempoMap);


                //更新单手显示且无法更改
                KeyboardSettings keyboard = new KeyboardSettings();
                // AI projects get the simple keyboard, with its display mode derived from the
                // template's key.
                keyboard.KeyType = components.Piano.KeyTypeMode.Simple;
                keyboard.KeyMode = components.Piano.GetDisplayBaseKeyMode(aiMusicMakerForm.FileDetails.No1KeyName);
                File.SetKeyboard(File.SingerTracks.FirstOrDefault().TrackID, keyboard);

                //修改曲调、拍号，由现有的逻辑来保证，这里总是在第一个音轨加设置
                newSetting = newSetting.Clone();
                newSetting.No1KeyName = aiMusicMakerForm.FileDetails.No1KeyName;
                newSetting.Denominator = aiMusicMakerForm.FileDetails.Denominator;
                File.SetProjectSetting(newSetting);

                long startTime = TimeConverter.ConvertFrom((MetricTimeSpan)aiMusicMakerForm.FileDetails.StartTime, File.TempoMap);
                File.SetAIAssistInfo(File.SingerTracks.FirstOrDefault().TrackID, new AIAssistInfo(startTime, aiMusicMakerForm.FileDetails.No1KeyName, aiMusicMakerForm.FileDetails.Tonics, aiMusicMakerForm.FileDetails.Sections));

                File.ResetCommandData(File.GetCommandData(), true);
            }
            else
            {
                File.SetProjectSetting(newSetting);
                File.ResetProject(false);
                Main.ChnageProjectType(type);
            }
        }






        /// <summary>
        /// When entering parameter mode on a singer track, the notes are validated and a simple
        /// keyboard must be confirmed for switching, since parameter mode needs the full keyboard.
        /// Declining either check resets state. The pitch-line result arrives in
        /// OnTonesListFinished. Any other case returns the tone editor to edit mode.
        /// </summary>
        public void OnMusicParamChanged(object sender, bool is_param)
        {
            var singer = Grid.model.GetSelectedSinger();
            // 参数 
            if (is_param && singer != null && singer.type == TrackType.Singer)
            {
                //验证有效性
                if (!Grid.model.VerifyValidity(true))
                {
                    ResetState();
                    return;
                }

                //验证当前键盘模式
                if (singer.keyTypeMode == components.Piano.KeyTypeMode.Simple)
                {
                    if (KMessageBox.Show("调参模式仅支持全键盘，是否切换？", "提醒", KMessageBox.Button.YesNo) != 0)
                    {
                        ResetState();
                        return;
                    }
                }

                var player = PlaybackControl.Get();
                if (player != null && player.File != null)
                {
                    VirtualSinger.Get().RequestVSingerPitchLine(player.File.GetCommandData(), player.File.SynMode);
                }
            }
            else
            {
                Main.toneEdit.EditMode();
            }
        }

        /// <summary>
        /// A null result means the request failed, so the parameter-mode button is unchecked again.
        /// On success, the grid's display mode changes, the pitch lines are imported, the button is
        /// checked and the tone editor enters parameter mode. Any exception is shown instead of
        /// propagating.
        /// </summary>
        private void OnTonesListFinished(object sender, SortedList<string, SortedList<double, double>> data)
        {
            if (null == data)
            {
                //回退调参模式
                Main.controlbar.ParaMode.IsChecked = false;
                return;
            }
            try
            {
                //切换到调参模式
                Grid.model.ChangeDisplayMode(false, true);

                //获取音高线
                Main.toneEdit.ToneOriginsImport(data);

                Main.controlbar.ParaMode.IsChecked = true;
                //切换到调参模式
                Main.toneEdit.ParameterMode();
            }
            catch (Exception ex)
            {
                KMessageBox.Show(ex.Message);
            }
        }

        private void OnVSingerDataFinishedOnPlay(bool success, string path)
        {
            //播放相关处理
            if (!success)
            {
                return;
            }
            var player = PlaybackControl.Get();
            // Plays only if Seek to the selector position succeeds; a failed seek leaves the
            // player stopped.
            if (player != null && player.Seek(SelectorController.GetInstence().CurrentTimeSpan()))
            {
                player.Play();
            }
        }
        /// <summary>
        /// Second stage of every synthesis request. It imports the pitch lines into the tone
        /// editor, then asks VirtualSinger for audio, and the callback passed in by the first stage
        /// receives the result. A null data set stops the chain without calling back.
        /// </summary>
        private void OnPitchLineBeforeVSingerData(SortedList<string, SortedList<double, double>> data, TimeSpan? start, TimeSpan? end, VirtualSinger.OnDataFinished callback)
        {
            if (null == data)
                return;
            try
            {
                //获取音高线
                Main.toneEdit.ToneOriginsImport(data);

                var player = PlaybackControl.Get();
                if (player != null)
                {
                    CommandData cdata = player.File.GetCommandData();
                    //如果start和end都没有发生变化，则不做切分
                    if (start.HasValue && end.HasValue)
                    {
                        TimeSpan retStart, retEnd;
                        // Cut trims the data to the range and returns adjusted bounds, and the
                        // pitch lines are limited to the same adjusted range so both stay aligned.
                        cdata = CatUtilities.Cut(cdata, start.Value, end.Value, out retStart, out retEnd);
                        //修改合成的基准时间节点
                        VirtualSinger.Get().RequestVSingerData(cdata, retStart, retEnd, 
                            player.File.SynMode, Main.toneEdit.GetTonesFinallist(retStart, retEnd), callback);
                    }
                    else
                    {
                        VirtualSinger.Get().RequestVSingerData(cdata, null, null, 
                            player.File.SynMode, Main.toneEdit.GetTonesFinallist(), callback);
                    }
                }
            }
            catch (Exception ex)
            {
                KMessageBox.Show(ex.Message);
            }
        }
        private void ResetState()
        {
            // Delegates entirely to the main window, which owns the UI state being reset.
            Main.ResetState();
        }

        private static readonly NLog.Logger Logger = LogManager.GetCurrentClassLogger();

        private void OnDataChanged(CommandData pre, CommandData current, CommandChange change)
        {
            // A null change is ignored; only a change in a track's program triggers the
            // notification.
            if(null != change)
            {
                if(change.TrackProgramChanged)
                {
                    PropertyChanged?.Invoke(this, new PropertyChangedEventArgs("InstrumentName"));
                }
            }
        }

        private void OnSelectedSingerChanged()
        {
            // A new selection can mean a different instrument, so InstrumentName is re-announced.
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs("InstrumentName"));
        }

        /// <summary>
        /// Renames the selected MIDI track; other track types return at once. The dialog reopens
        /// after a blank entry and stops after a valid rename or when the user cancels. The valid
        /// name is stored with SetTrackInfo, passing null as the third argument.
        /// </summary>
        public void OnEditTrackName(object sender, EventArgs e)
        {
            var track = GetCurrentTrack() as MIDITrack;
            if(null == track)
                return;
            //用户输入弹窗输入新的名称
            string tips = string.Empty;
            do
            {
                var form = new CommonControl.InputForm();
                form.Tips = "重命名MIDI音轨";
                form.Values = track.Name;
                form.Owner = Main;
                if (form.ShowDialog() != true)
                    break;
                tips = form.Values;
                // IsNullOrWhiteSpace already covers empty strings, so whitespace-only names are
                // rejected and the dialog reopens with the previous name.
                if (string.IsNullOrEmpty(tips) || string.IsNullOrWhiteSpace(tips))
                {
                    KMessageBox.Show("请输入MIDI音轨名称", "重命名MIDI音轨");
                }
                else
                {
                    File.SetTrackInfo(track.TrackID, tips, null);
                }

            }
            while (string.IsNullOrEmpty(tips) || string.IsNullOrWhiteSpace(tips));
        }
    }
}
