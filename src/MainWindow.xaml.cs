/*
 * Serves as the main editing window: it connects one MusicScoreFile to the note grid, rulers,
 * track overview, piano keyboard, tone editor, volume canvas and control bar, and redraws them
 * when the file raises change events. The constructor subscribes to the file's events before
 * InitializeComponent, then routes child-control events and commands either to handlers here or to
 * MainWindowModel, so user actions flow into the model and file and file changes come back through
 * OnDataChanged. The ScrollChanged handlers keep the note, bar, piano and volume viewers in step,
 * and the zoom sliders rescale the canvases using lastXScale and lastYScale to divide out the
 * previous zoom. Playback, edge and centring auto-scroll share one Storyboard guarded by
 * srolling_, and the window also hosts help and guide overlays, file drag-and-drop and the MIDI
 * control-change popup.
 */
using Melanchall.DryWetMidi.Core;
using Melanchall.DryWetMidi.Interaction;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using NLog;
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Text;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;
using System.Windows.Input;
using System.Windows.Media.Animation;
using System.Windows.Media.Imaging;

using Window = Fluent.RibbonWindow;
using dalroren.glob;
using dalroren.model;
using dalroren.Player;

namespace dalroren
{
    /// <summary>
    /// MainWindow
    /// </summary>
    public partial class MainWindow : Window
    {
        /// <summary>
        /// Registered with no metadata, so it defaults to 0.0. A binding, style or animation writes
        /// through SetValue and skips the CLR setter below, so tracksView.TickViewWidth only
        /// follows this value when code assigns TemopoWidth directly.
        /// </summary>
        public static DependencyProperty TemopoWidthProperty = DependencyProperty.Register("TemopoWidth", typeof(double), typeof(MainWindow));
        static private readonly NLog.Logger Logger = LogManager.GetCurrentClassLogger();
        /// <summary>
        /// The window's single project document. PlaybackControl and TrackerManager are given this
        /// same instance in the constructor, and its events are what trigger most of the refresh
        /// code in this class.
        /// </summary>
        private MusicScoreFile file_;
        /// <summary>
        /// True while storyboard_ is running a scroll animation; CreateScrollAnimation sets it and
        /// Storyboard__Completed clears it. The playback, centring and edge handlers check it
        /// before starting another animation, so they never add a second DoubleAnimation to the
        /// storyboard while one is still playing.
        /// </summary>
        private bool srolling_;
        /// <summary>
        /// One storyboard is reused for every scroll animation; its children are cleared when it
        /// completes so the next animation starts from an empty list.
        /// </summary>
        private Storyboard storyboard_;
        public double TemopoWidth
        {
            get { return (double)GetValue(TemopoWidthProperty); }
            set
            {
                SetValue(TemopoWidthProperty, value);
                // The overview ruler is drawn at half the main width, e.g. a TemopoWidth of 2000
                // gives a TickViewWidth of 1000 with tickViewScaleWidth at 2.0.
                tracksView.TickViewWidth = value / tickViewScaleWidth;
            }
        }

        /// <summary>
        /// Current zoom factors from the scale sliders: xScale ranges from 1 to 9 and yScale from 1
        /// to 5. The last* values hold the factor that the canvas sizes currently reflect, so a
        /// size can be divided by the old factor and multiplied by the new one.
        /// </summary>
        private double xScale = 1.0;
        private double yScale = 1.0;
        private double lastXScale = 1.0;
        private double lastYScale = 1.0;
        /// <summary>
        /// Holds the track list that tracksView displays; it is refilled from file_.AllTracksSorted
        /// whenever tracks are added, removed or reordered.
        /// </summary>
        private TrackerManager track_manager = new TrackerManager();
        /// <summary>
        /// Non-null only while the help overlay is on screen; IsInHelpMode and both drag-and-drop
        /// handlers test it, and the overlay's exit handler resets it to null.
        /// </summary>
        private dalroren.components.UserHelper user_help_ = null;

        // 这个乘积表示TickView的宽度，节拍器的宽度，都要去除这个比例来计算，没有别的办法。
        private double tickViewScaleWidth = 2.0;
        /* 
         * 标尺视图的宽度，不能太宽或者太窄，需要有比较好的视觉效果
        */

        // 滚动偏移
        private double scroll_offset_ = 0;

        // 有的情况下，NoteCanvas.Width必须大于BarCanvas.Width
        private double note_canvas_width_ = 0;
        /// <summary>
        /// Set to true only around the NoteCanvas.Width assignment in ScaleX_ValueChanged; while it
        /// is true NoteCanvas_SizeChanged does not overwrite note_canvas_width_, which is the width
        /// the zoom arithmetic itself computed.
        /// </summary>
        private bool note_size_change_self_ = false;

        /// <summary>
        /// 钢琴轨整体
        /// </summary>
        public MainWindowModel Model { get; }

        /// <summary>
        /// Order matters here: file events and the shared PlaybackControl/TrackerManager are set up
        /// first, but every named XAML element (m_music_grid, tracksView, controlbar and so on)
        /// exists only after InitializeComponent, so code touching them must stay below that call.
        /// </summary>
        public MainWindow()
        {
            // 这里如果使用static，再次打开应用程序的时候，一上来就是没保存数据切换新工程的情况，因此使用实例函数
            file_ = new MusicScoreFile();
            file_.DataChangedEvent += OnDataChanged;
            file_.SettingsChangedEvent += OnProjectSetting;
            file_.LoadedMIDIEvent += OnLoadedMIDI;
            file_.ImportedMIDIIEvent += OnImportedMIDII;
            file_.NewProjectEvent += OnNewProject;
            file_.NewProjectLoadedEvent += OnNewProjectLoadedEvent;
            file_.TrackVolumeChangedEvent += OnTrackVolumeChanged;

            // Playback and the tracker manager work from the same document instance that this
            // window edits, so edits are heard without any copy step here.
            PlaybackControl.Get().File = file_;
            TrackerManager.CurrentFile = file_;

            InitializeComponent();

            // Completed is hooked once here; every later animation added to this storyboard relies
            // on it to clear srolling_.
            storyboard_ = new Storyboard();
            storyboard_.Completed += Storyboard__Completed;

            // The tempo and time-signature labels stay hidden until
            // m_music_grid_tittle.SetShowInfo decides what to show at the current ruler offset.
            tempoInfo.Visibility = Visibility.Hidden;
            timeSignatureInfo.Visibility = Visibility.Hidden;

            // The piano panel's unscaled height of 1296 is repeated in ScaleY_ValueChanged as 1296
            // * yScale; both values need to change together.
            m_piano.Height = 1296;
            Canvas.SetTop(m_piano, 0.0);
            Canvas.SetLeft(m_piano, 0.0);
            Canvas.SetBottom(m_piano, m_piano.Height);

            // Grid callbacks: addWidth grows both canvases through AddWidth, meetEdge triggers
            // edge auto-scroll, canvasMove pans by a delta, and the model events request scrolling
            // to an edited item or centring on a rectangle.
            m_music_grid.MouseMove += MusicGrid_MouseMove;
            m_music_grid.addWidth += AddWidth;
            m_music_grid.meetEdge += MeetMusicGridEdge;
            m_music_grid.canvasMove += MusicGridCanvasMove;
            m_music_grid.model.scrollToEdit += ScrollToEdit;
            m_music_grid.model.moveScrollToCenter += MoveScrollToCenter;

            // The note-length denominator is persisted in RegistryConfig and OnDenominatorChanged
            // writes it back; the same value is pushed to the grid model, the SelectorController
            // and both rulers so they all divide bars alike.
            int denominator = RegistryConfig.Default.Denominator;
            m_music_grid.model.SetDenominator(denominator);
            m_music_grid.model.SetMusicScoreFile(file_);

            // 初始化tone编辑界面的denominator , 在tone编辑界面切换denominator的时候, 主界面的denominator应该同步修改
            dalroren.SelectorController.GetInstence().SetDenominator(denominator);

            //场景底部标尺区域
            m_music_grid_tittle.SetMusicScoreFile(file_);
            m_music_grid_tittle.SetDenominator(denominator);
            // Loop markers dragged on either ruler notify the control bar, and the control bar's
            // loop-change events are wired back to both rulers further down, so the three views
            // stay in agreement whichever one the user edits.
            m_music_grid_tittle.OnLoopBeginSet += controlbar.OnLoopBeginSet;
            m_music_grid_tittle.OnLoopEndSet += controlbar.OnLoopEndSet;

            tracksView.m_music_grid_tittle.SetDenominator(denominator);

            tracksView.m_music_grid_tittle.OnLoopBeginSet += controlbar.OnLoopBeginSet;
            tracksView.m_music_grid_tittle.OnLoopEndSet += controlbar.OnLoopEndSet;

            m_music_grid.model.selectedSingerChanged += OnSelectedSingerChanged;
            m_music_grid.model.OnInsertModeChanged += controlbar.OnInsertModeChanged;
            m_music_grid.OnEditModeChanged += controlbar.OnEditModeChanged;
            m_music_grid.model.onSelectItemChanged += VolumeCanvas.OnSelectItemChanged;
            m_music_grid.model.updateSimpleDenominator += SetSimpleDenominator;
            // MainWindowModel is created after the grid is wired and becomes the DataContext, so
            // XAML bindings and the grid's menu resolve commands against this one model.
            Model = new MainWindowModel(m_music_grid, file_, this);
            DataContext = Model;
            m_music_grid.menu_model = Model;

            // tracksView控制
            tracksView.OnWidthChange += OnThumbnailWidthChanged;
            tracksView.OnThumbnailMove += OnThumbnailMoved;
            // InitTracks receives the tracker manager's collection before UpdateTracks fills it
            // from the file's sorted tracks.
            tracksView.InitTracks(track_manager.Tracks);
            tracksView.ChangedActivedSinger += ChangedActivedSinger;
            track_manager.UpdateTracks(file_.AllTracksSorted);
            tracksView.LyricChange(m_music_grid.model.GetSingerList());
            // tracksView calls back into CalcWaveWidth to size accompaniment waveforms in its own
            // unscaled coordinates.
            tracksView.requestWaveWidth += CalcWaveWidth;
            tracksView.GridModel = m_music_grid.model;
            tracksView.OnItemChanged += OnTracksViewItemChanged;
            tracksView.OnAddAccompanimentTemplate += Model.AddAccompanimentTemplate;
            tracksView.AddSingerCommand = Model.AddSinger;
            tracksView.AddAccompaniment = Model.LoadAccompaniment;
            tracksView.AddMIDICommand = Model.AddMIDI;
            tracksView.AddBeatCommand = Model.AddBeat;

            // Control-bar buttons are bound to commands on the model rather than handled in this
            // window.
            controlbar.PencilCommand = Model.PenMode;
            controlbar.SelectCommand = Model.SelectMode;
            controlbar.InsertCommand = Model.InsertMode;
            controlbar.RedoCommand = Model.Redo;
            controlbar.UndoCommand = Model.Undo;
            controlbar.PlayPauseCommand = Model.PlayPause;
            controlbar.ToggleLoopCommand = Model.ToggleLoopPlay;
            controlbar.StopCommand = Model.Stop;
            controlbar.PublicOpusCommand = Model.PublicOpus;

            // Control-bar events: denominator, triplet, key-signature and exit-edit changes are
            // handled here, while parameter and track-name edits go to the model and loop changes
            // go to both rulers.
            controlbar.OnMusicParamChanged += Model.OnMusicParamChanged;
            controlbar.OnDenominatorChanged += OnDenominatorChanged;
            controlbar.OnLoopBeginChanged += m_music_grid_tittle.OnLoopBeginChanged;
            controlbar.OnLoopEndChanged += m_music_grid_tittle.OnLoopEndChanged;
            controlbar.OnLoopBeginChanged += tracksView.OnLoopBeginChanged;
            controlbar.OnLoopEndChanged += tracksView.OnLoopEndChanged;
            controlbar.OnTripletChanged += Controlbar_OnTripletChanged;
            controlbar.OnExitEditViewClick += ExitEditView_Click;
            controlbar.OnKeySignatureClick += keySignature_Click;
            controlbar.EditTrackName += Model.OnEditTrackName;
            controlbar.OnWordsModeChanged += m_music_grid.OnLyricEdit;

            controlbar.SetTempoInfo(file_.TempoMap);
            SelectorController.GetInstence().GridModel = m_music_grid.model;
            SelectorController.GetInstence().OnSelectorChanged += controlbar.OnDataChanged;
            // Playback progress is reported here so the view can follow the playhead and move the
            // active MIDI input notes.
            dalroren.Player.PlaybackControl.Get().OnProgressUpdate += MainWindow_OnProgressUpdate;

            toneEdit.SetModel(m_music_grid.model);
            m_music_grid_tittle.SetModel(m_music_grid.model);
            musicGridMidiInput.SetModel(m_music_grid.model);

            // Centres the grid vertically; m_music_grid_Loaded centres it again once the grid and
            // viewer have their laid-out heights.
            NoteCanvasScrollViewer.ScrollToVerticalOffset(m_music_grid.ActualHeight / 2f);
            m_music_grid_tittle.SetShowInfo(0, tempoInfo, timeSignatureInfo);
            tracksView.SetTempoMap(file_.TempoMap);
            m_piano.SetModel(m_music_grid.model);

            // The keyboard display defaults to base key C in simple mode, and takes the first
            // singer track's keyboard settings when that track has them.
            dalroren.components.Piano.BaseKeyMode base_key = dalroren.components.Piano.BaseKeyMode.C;
            dalroren.components.Piano.KeyTypeMode key_type = dalroren.components.Piano.KeyTypeMode.Simple;
            if (file_.SingerTracks.Count > 0 && file_.SingerTracks[0].Keyboard != null)
            {
                base_key = file_.SingerTracks[0].Keyboard.KeyMode;
                key_type = file_.SingerTracks[0].Keyboard.KeyType;
            }
            ChnageKeyDisplay(base_key, key_type);

            VolumeCanvas.SetModel(m_music_grid.model);

            guide_pop.exit_guide += NormolMode;
            guide_pop.onGuideChange += ShowGuide;

            // The control-selection button is shown only when a MIDI track is selected (see
            // OnSelectedSingerChanged).
            controlSelectButton.Visibility = Visibility.Hidden;
            ProjectTypeButton.IsChecked = file_.IsAIProject;
        }

        public bool IsInHelpMode()
        {
            return user_help_ != null;
        }

        /// <summary>
        /// Triplet mode changes the grid spacing, so the grid background and the volume canvas must
        /// both be redrawn.
        /// </summary>
        private void Controlbar_OnTripletChanged(object sender, bool e)
        {
            m_music_grid.model.SetTriplets(e);
            m_music_grid.musicGridBackImage.InvalidateVisual();
            VolumeCanvas.InvalidateVisual();
        }

        private void OnTracksViewItemChanged(object sender, int count)
        {
            // The count argument is not used; any change to the overview's items scrolls its
            // ticker view to the bottom.
            tracksView.TickerView.ScrollToBottom();
        }

        private void MainWindow_OnProgressUpdate(object sender, TimeSpan e)
        {
            // Converts the playback time to a grid x position. If the playhead has run past the
            // grid, the grid is widened by 250 pixels beyond its current width so the playhead
            // stays inside it.
            double pos = m_music_grid.model.GetXPos(e);
            //演奏进度超变宽之后，应该自动扩展音乐区域
            if (pos > m_music_grid.ActualWidth)
            {
                AddWidth(m_music_grid.ActualWidth + 250);
            }

            // Scrolls when the playhead is left of the viewport or within 40 pixels of its right
            // edge, placing it 40 pixels from the left edge. E.g. offset 1000, viewport 800,
            // playhead at 1770: 1770 > 1760, so the offset animates from 1000 to 1730.
            if (pos < NoteCanvasScrollViewer.HorizontalOffset
                || pos > NoteCanvasScrollViewer.HorizontalOffset + NoteCanvasScrollViewer.ActualWidth - 40)
            {
                // 不在显示范围内
                if (!srolling_)
                {
                    CreateScrollAnimation(NoteCanvasScrollViewer.HorizontalOffset, pos - 40,
                        components.ScrollViewerBehavior.HorizontalOffsetProperty);
                }
            }

            // 让midi输入的活跃音符动起来
            musicGridMidiInput.NoteMove(pos);
        }

        /// <summary>
        /// Converts an accompaniment's duration to a grid x position and divides out the current
        /// horizontal zoom, giving an unscaled width for tracksView. Any failure is logged and
        /// reported as width 0.
        /// </summary>
        private double CalcWaveWidth(string file)
        {
            try
            {
                return m_music_grid.model.GetXPos(file_.GetAccompanimentDuration(file)) / lastXScale;
            }
            catch (Exception ex)
            {
                Logger.Error(ex);
            }

            return 0;
        }

        public void ShowEditView(bool visible)
        {
            // The edit grid and the track overview occupy the same space; exactly one of them is
            // visible after this call.
            tracksView.Visibility = visible ? Visibility.Hidden : Visibility.Visible;
            EditGrid.Visibility = visible ? Visibility.Visible : Visibility.Hidden;

            if (visible)
            {
                // Showing the editor posts an exposure statistic tagged with the project type and,
                // for singer or MIDI tracks, the track kind; a MIDI track on channel 9, the
                // zero-based percussion channel in General MIDI, is reported as percussion.
                Dictionary<string, string> extradata = new Dictionary<string, string>();
                extradata["ivar1"] = file_.IsAIProject ? "2" : "1";

                var track = Model.GetCurrentTrack();
                if (track != null)
                {
                    if (track.Type == TrackType.Singer || track.Type == TrackType.MIDI)
                    {
                        extradata["svar2"] = track.Type == TrackType.Singer ? "人声" : (track as MIDITrack).Channel == 9 ? "打击乐" : "MIDI";
                    }
                }
                dalroren.Statistics.StatisticsService.GetInstance().Post(Statistics.StatisticsID.ShowEditorCount, "曝光", "音频编辑页", null, extradata);
            }
        }

        /// <summary>
        /// Handles activation of a track from the overview or the guide. The grid model's selection
        /// is changed and the tone editor reset only when a different track is asked for; the
        /// control bar then takes the track's image, name and type, with other track types leaving
        /// the control-bar type unchanged, and finally the edit view is shown.
        /// </summary>
        public void ChangedActivedSinger(object sender, string track_id)
        {
            var item = m_music_grid.model.GetSelectedSinger();
            if (item == null || item.id != track_id)
            {
                m_music_grid.model.SelectSinger(track_id);
                toneEdit.EditMode();
            }

            var track = file_.GetTrack(track_id);
            // An id that the file does not know leaves the control bar and edit view untouched.
            if (track == null) return;

            controlbar.TrackImage = TrackUtilities.GetTrackImage(track);
            controlbar.TrackName = TrackUtilities.GetTrackDisplayName(track);

            switch (track.Type)
            {
                case TrackType.Singer:
                    controlbar.ControlBarType = dalroren.components.ControlBarType.Singer;
                    break;
                case TrackType.MIDI:
                    controlbar.ControlBarType = dalroren.components.ControlBarType.MIDI;
                    break;
            }

            Solo.IsChecked = file_.IsSolo(track_id);

            ShowEditView(true);
        }

        // singer改变的回调
        private void OnSelectedSingerChanged()
        {
            // Runs when the grid model's selected track changes: the overview highlights it, sing
            // styles and editor state are reset, and the volume canvas drops back out of velocity
            // mode before being refilled.
            tracksView.ActiveSinger(m_music_grid.model.m_tes.select_singer);

            m_music_grid.FreshSingStyle();
            ResetState();

            VolumeCanvas.SetVelocityMode(false);
            VolumeCanvas.FreshData();

            var item = m_music_grid.model.GetSelectedSinger();
            // With no track selected there is nothing to control, so the control-selection button
            // is hidden and the rest is skipped.
            if (item == null)
            {
                controlSelectButton.Visibility = Visibility.Hidden;
                return;
            }

            // MIDI tracks show a control-change lane instead of volume: the lane is set to the
            // track's stored controller number, and the label shows that controller's name only
            // when MidiControlChangeList knows it, otherwise a "no controller selected" text.
            if (item.type == TrackType.MIDI)
            {
                VolumeCanvas.ResetControlKey((byte)item.select_control);
                controlSelectButton.Visibility = Visibility.Visible;
                control_text.Visibility = Visibility.Visible;
                control_text.Text = "未选择控制器";
                controlSelectButton.Content = "选择控制";
                if (dalroren.MidiControl.MidiControlChangeList.Get().control_list.ContainsKey(item.select_control))
                {
                    control_text.Text = dalroren.MidiControl.MidiControlChangeList.Get().control_list[item.select_control].cz_name;
                    controlSelectButton.Content = "切换控制";
                }
                volume_text0.Visibility = Visibility.Hidden;
                volume_text.Visibility = Visibility.Hidden;
                volume_text2.Visibility = Visibility.Hidden;
            }
            else
            {
                volume_text0.Visibility = Visibility.Visible;
                volume_text.Visibility = Visibility.Visible;
                volume_text2.Visibility = Visibility.Visible;
                controlSelectButton.Visibility = Visibility.Hidden;
                control_text.Visibility = Visibility.Hidden;
                volume_text.Text = "音量";
            }

            // MIDI tracks on channel 9 are drum tracks and always get the C base key in Beat
            // display; all other tracks use their own base-key and key-type modes.
            if (item.type == TrackType.MIDI && (file_.GetTrack(item.id) as MIDITrack).Channel == 9)
            {
                ChnageKeyDisplay(dalroren.components.Piano.BaseKeyMode.C, dalroren.components.Piano.KeyTypeMode.Beat);
            }
            else
            {
                m_piano.ChangeDisplay(item.baseKeyMode, item.keyTypeMode);
                ChnageKeyDisplay(item.baseKeyMode, item.keyTypeMode);
            }

            Solo.IsChecked = file_.IsSolo(m_music_grid.model.m_tes.select_singer);
        }

        /// <summary>
        /// Puts the tone editor back into edit mode, turns off parameter mode and returns to the
        /// track overview.
        /// </summary>
        public void ResetState()
        {
            toneEdit.EditMode();
            controlbar.ParaMode.IsChecked = false;
            ExitEditView();
        }

        private void OnThumbnailMoved(object sender, Rect e)
        {
            // The overview reports rectangles in unscaled coordinates, so X is multiplied by the
            // current zoom; negative X values are ignored.
            if (e.X >= 0)
            {
                NoteCanvasScrollViewer.ScrollToHorizontalOffset(e.X * lastXScale);
                BarCanvasScrollViewer.ScrollToHorizontalOffset(e.X * lastXScale);
            }
        }

        private void OnDenominatorChanged(object sender, int denominator)
        {
            // Records the chosen note length for statistics before applying it.
            Dictionary<string, string> extradata = new Dictionary<string, string>();
            extradata["svar2"] = denominator.ToString();
            Statistics.StatisticsService.GetInstance().Post(Statistics.StatisticsID.NoteSelectorSelect, "点击", "选择音符长度", null, extradata);

            // Persists the denominator, then pushes it to every view that draws grid divisions and
            // redraws the grid background and volume canvas.
            RegistryConfig.Default.Denominator = denominator;
            m_music_grid.model.SetDenominator(denominator);
            tracksView.m_music_grid_tittle.SetDenominator(denominator);

            m_music_grid.musicGridBackImage.InvalidateVisual();
            VolumeCanvas.InvalidateVisual();
            m_music_grid_tittle.SetDenominator(denominator);

            // 初始化tone编辑界面的denominator , 在tone编辑界面切换denominator的时候, 主界面的denominator应该同步修改
            dalroren.SelectorController.GetInstence().SetDenominator(denominator);
        }

        private void CreateScrollAnimation(double from, double to, DependencyProperty dp)
        {
            // ScrollViewer's own offsets cannot be animated, so the 200 ms animation targets the
            // ScrollViewerBehavior attached property on NoteCanvasScrollViewer. The target is
            // resolved by name against the element passed to Begin. This method does not check
            // srolling_; callers do.
            DoubleAnimation animation = new DoubleAnimation(from, to, new Duration(TimeSpan.FromMilliseconds(200)));
            Storyboard.SetTargetName(animation, "NoteCanvasScrollViewer");
            Storyboard.SetTargetProperty(animation, new PropertyPath(dp));
            storyboard_.Children.Add(animation);
            srolling_ = true;
            storyboard_.Begin(NoteCanvasScrollViewer);
        }

        private void MoveScrollToCenter(Rect r)
        {
            if (srolling_)
            {
                return;
            }

            // Places the rectangle's right edge at the viewport's centre, e.g. Right 1500 with an
            // 800-pixel viewport gives a target offset of 1100.
            double to = r.Right - NoteCanvasScrollViewer.ActualWidth / 2;
            CreateScrollAnimation(NoteCanvasScrollViewer.HorizontalOffset, to, components.ScrollViewerBehavior.HorizontalOffsetProperty);
        }

        private void MusicGridCanvasMove(double x, double y)
        {
            // Pans the note viewer by the given pixel deltas; the ScrollChanged handler then
            // carries the change to the other viewers.
            NoteCanvasScrollViewer.ScrollToHorizontalOffset(NoteCanvasScrollViewer.HorizontalOffset + x);
            NoteCanvasScrollViewer.ScrollToVerticalOffset(NoteCanvasScrollViewer.VerticalOffset + y);
        }

        /// <summary>
        /// Auto-scrolls while dragging near an edge of the note viewer, using a 40-pixel band on
        /// each side. The horizontal bands are tested first, so near a corner only horizontal
        /// scrolling happens.
        /// </summary>
        private void MeetMusicGridEdge(MouseEventArgs e)
        {
            if (srolling_) return;

            Point p = e.GetPosition(NoteCanvasScrollViewer);
            if (p.X < 40)
            {
                // The step grows as the pointer moves farther left and is clamped to between -30
                // and -300: pointer at X 10 scrolls by -30, at X -120 by -120, at X -500 by -300.
                double val = Math.Max(Math.Min(-30, p.X), -300);
                CreateScrollAnimation(NoteCanvasScrollViewer.HorizontalOffset,
                    NoteCanvasScrollViewer.HorizontalOffset + val,
                    components.ScrollViewerBehavior.HorizontalOffsetProperty);
            }
            else if (p.X > NoteCanvasScrollViewer.ActualWidth - 40)
            {
                // Past the right edge the step is how far the pointer has gone beyond the
                // viewport, clamped to between 30 and 300.
                double val = Math.Min(Math.Max(30, p.X - NoteCanvasScrollViewer.ActualWidth), 300);
                CreateScrollAnimation(NoteCanvasScrollViewer.HorizontalOffset,
                    NoteCanvasScrollViewer.HorizontalOffset + val,
                    components.ScrollViewerBehavior.HorizontalOffsetProperty);
            }
            else if (p.Y < 40)
            {
                // Vertical steps use the same scheme with smaller limits, from 10 to 100 pixels in
                // either direction.
                double val = Math.Max(Math.Min(-10, p.Y), -100);
                CreateScrollAnimation(NoteCanvasScrollViewer.VerticalOffset,
                    NoteCanvasScrollViewer.VerticalOffset + val,
                    components.ScrollViewerBehavior.VerticalOffsetProperty);
            }
            else if (p.Y > NoteCanvasScrollViewer.ActualHeight - 40)
            {
                double val = Math.Min(Math.Max(10, p.Y - NoteCanvasScrollViewer.ActualHeight), 100);
                CreateScrollAnimation(NoteCanvasScrollViewer.VerticalOffset,
                    NoteCanvasScrollViewer.VerticalOffset + val,
                    components.ScrollViewerBehavior.VerticalOffsetProperty);
            }
        }

        private void Storyboard__Completed(object sender, EventArgs e)
        {
            // Clearing the finished animation and the flag lets the next CreateScrollAnimation
            // start from an empty storyboard.
            storyboard_.Children.Clear();
            srolling_ = false;
        }

        /// <summary>
        /// Widens the grid to fit the longest accompaniment, converting its duration with the
        /// current tempo; AddWidth only ever grows the canvases, so a shorter accompaniment never
        /// shrinks them.
        /// </summary>
        private void UpdateAcompanimentWidth()
        {
            //找到最宽的伴奏，更新画布长度
            if (file_ != null && file_.AcompanimentDurationMap.Count > 0)
            {
                var max = TimeSpan.Zero;
                foreach (var a in file_.AcompanimentDurationMap)
                {
                    if (a.Value > max)
                    {
                        max = a.Value;
                    }
                }
                AddWidth(m_music_grid.model.GetXPos(max));
            }
        }

        private void OnProjectSetting(ProjectSetting setting)
        {
            // Applies project settings: the denominator goes to the control bar, the project type
            // switches the views, and the project-type toggle is resynchronised with the file.
            controlbar.SetDenominator(setting.Denominator);

            ChnageProjectType(setting.ProjectType);

            ProjectTypeButton.IsChecked = file_.IsAIProject;
        }

        /// <summary>
        /// AI projects put the grid into basic mode; all other project types use the advanced mode.
        /// </summary>
        public void ChnageProjectType(ProjectType type)
        {
            controlbar.ChnageProjectType(type);
            tracksView.ChnageProjectType(type);
            if (type == ProjectType.AI)
            {
                m_music_grid.SetBasicMode(true);
            }
            else
            {
                m_music_grid.SetAdvMode();
            }
        }

        private void OnNewProject()
        {
            // A new project clears the grid model, resets editing state, scrolls the overview back
            // to the start and returns to the track overview.
            toneEdit.EditMode();
            controlbar.ParaMode.IsChecked = false;
            m_music_grid.model.ClearAll();
            tracksView.TickerView.ScrollToHorizontalOffset(0);

            ShowEditView(false);
        }

        private void OnNewProjectLoadedEvent()
        {
            // 重建工程的时候区分两种情况处理，用于补齐工程中歌手的userid，sex，avatar，.用于修补error日志中报的错誤。
            CheckSingerInfoWhenOpenProject();
        }

        // 打开工程时补齐歌手信息。
        private void CheckSingerInfoWhenOpenProject()
        {
            // The track renames below are bracketed as one combined command on the file.
            file_.BeginCombinationCommands();
            {
                foreach (var track in file_.SingerTracks)
                {
                    // CheckSingerInfo returns a different singer when the stored one may not be
                    // used; in that case the track is switched to the replacement by name.
                    SingerInfo singer_info = CheckSingerInfo(track.SingerInfo); // 没有重新分配的话，工程中依然使用原有的singerinfo数据信息。
                    if (singer_info != null)
                    {
                        if (singer_info != null && track.SingerInfo.Name != singer_info.Name)
                        {
                            file_.SetTrackInfo(track.TrackID, singer_info.Name, null);
                        }
                        else if (!string.IsNullOrEmpty(singer_info.UserID) && singer_info.UserID != "0")             //  b) 如果是用户的歌手，在检查歌手列表里没相同的就直接添加到歌手列表
                        {
                            if (!SingerList.Get().Singers.Exists(item => item.Name.Equals(singer_info.Name)))
                            {
                                SingerList.Get().Singers.Add(singer_info);
                            }
                        }
                    }
                }
            }
            file_.EndCombinationCommands();
        }

        // 这个地方主要是检查singerinfo是否在library中，应该有稍微的判断。
        // 1. 歌手是官方歌手的情况，直接返回singerinfo就可以了，没有问题。
        // 2. 歌手是非官方歌手
        //      a)  检查用户状态，如果没有用户登录的话，给出官方歌手，
        //      b) 如果是用户的歌手，
        private static SingerInfo CheckSingerInfo(SingerInfo singer_info)
        {
            // Null input is returned unchanged.
            if (singer_info == null) return singer_info;

            // A singer with an empty or "0" UserID is not user-owned and is returned as it is.
            if (string.IsNullOrEmpty(singer_info.UserID) || singer_info.UserID == "0") return singer_info;

            // 检查userinfo中是否已经登录。
            var user_info = dalroren.User.UserManager.Get().GetLastLoginUser();
            // A user-owned singer is kept only if the last login user is logged in or set to
            // auto-login and that user's id matches the singer's UserID.
            if (user_info != null)
            {
                // 登录了 或者 自动登录
                if (dalroren.User.UserManager.Get().IsLogined || user_info.AutoLogin)
                {
                    if (user_info.UserID.ToString() == singer_info?.UserID)
                    {
                        return singer_info;
                    }
                }
            }

            // 没有user_info的话，就只能返回官方歌手了，如果有user_info不是自己，或者没有登录的时候 也返回官方歌手
            return singer_info?.Sex == "女" ? SingerList.Get().DefaultSinger : SingerList.Get().GetSinger("881singer");
        }

        /// <summary>
        /// Refreshes the views for each flag set in change; several flags can be set at once and
        /// each block runs independently. notes_changed stops the grid model's TrackChange from
        /// being repeated after the items or track-name blocks already ran it.
        /// </summary>
        private void OnDataChanged(CommandData pre, CommandData current, CommandChange change)
        {
            bool notes_changed = false;

            // The tempo map decides how time maps to x, so the grid model, ruler, overview and
            // control bar all take the new map, the grid layers are redrawn, accompaniment width
            // is recomputed and the tempo labels are refreshed at the ruler's current offset.
            if (change.TempoMapChanged)
            {
                m_music_grid.model.SetTempoInfo(current.TempoMap);
                m_music_grid_tittle.SetTempoInfo(current.TempoMap);
                m_music_grid.InvalidateVisual();                        // 这个地方，总是弯来弯去，感觉可能是重复刷新
                m_music_grid.musicGridBackImage.InvalidateVisual();
                VolumeCanvas.InvalidateVisual();
                m_music_grid_tittle.InvalidateVisual();
                tracksView.SetTempoMap(current.TempoMap);
                controlbar.SetTempoInfo(current.TempoMap);

                UpdateAcompanimentWidth();
                m_music_grid_tittle.SetShowInfo(BarCanvasScrollViewer.HorizontalOffset, tempoInfo, timeSignatureInfo);
            }

            // Note, volume and control-map edits all rebuild the grid model's tracks and refresh
            // the tone editor, overview, volume canvas and other-track lyrics.
            if (change.ItemsChanged || change.VolumeMapChanged || change.ControlMapChanged)
            {
                m_music_grid.model.TrackChange(current.AllTracks);
                notes_changed = true;

                toneEdit.ItemChange();
                tracksView.SetTempoMap(current.TempoMap);
                m_music_grid_tittle.SetShowInfo(BarCanvasScrollViewer.HorizontalOffset, tempoInfo, timeSignatureInfo);

                VolumeCanvas.FreshData();
                m_music_grid.otherLyric.InvalidateVisual();
            }

            if (change.IsTrackChanged())
            {
                // Any track change may alter solo state, so the Solo toggle is read back from the
                // file for the selected track.
                Solo.IsChecked = file_.IsSolo(m_music_grid.model.m_tes.select_singer);
            }

            if (change.TrackNameChanged)
            {
                // 因为实例一直拿在本地，所以这个里面不能引用current.所有的东西了，因为下面已经重新设置了，因此，这个触发必须要所有的数据都已经重新设置完毕才行。
                // 否则这个地方会把数据清空。
                if (!notes_changed)
                {
                    m_music_grid.model.TrackChange(current.AllTracks);
                    notes_changed = true;
                }

                // The control bar shows the selected track's display name, or null when no track
                // is selected.
                var current_track = Model.GetCurrentTrack();
                controlbar.TrackName = current_track == null ? null : TrackUtilities.GetTrackDisplayName(current_track);
            }

            // 暂时这样吧，不然，这个地方修改字以后还要修改其他的
            if (change.SingerTrackChanged || change.MIDITrackChanged || change.AccompanimentChanged || change.TrackSortIndexChanged)
            {
                // Adding, removing or reordering singer, MIDI or accompaniment tracks rebuilds the
                // overview's track list in sorted order.
                track_manager?.UpdateTracks(file_.AllTracksSorted);
            }

            if (change.SingerTrackChanged)
            {
                // 不能在上面那个条件后面接change.ItemsChanged，因为saving会收到此消息。
                if (!notes_changed)
                {
                    m_music_grid.model.TrackChange(current.AllTracks);
                }
                VolumeCanvas.FreshData();
            }

            if (change.MIDITrackChanged)
            {
                if (!notes_changed)
                {
                    m_music_grid.model.TrackChange(current.AllTracks);
                }
                VolumeCanvas.FreshData();
            }

            if (change.AccompanimentChanged)
            {
                UpdateAcompanimentWidth();
            }

            if (change.AccompanimentChanged || change.TempoMapChanged || change.TrackNameChanged)
            {
                // Reassigns the grid model to tracksView after accompaniment, tempo or track-name
                // changes; it is the same model instance that the constructor assigned.
                tracksView.GridModel = m_music_grid.model;
            }

            if (change.SingerTrackChanged || change.ToneChanged)
            {
                // The tone editor is reinitialised with the selected track and the current singer
                // tracks whenever singers or tones change.
                toneEdit.InitSinger(m_music_grid.model.m_tes.select_singer);
                toneEdit.TrackChange(current.SingerTracks);
            }

            // The tone editor is returned to edit mode on singer or MIDI track changes, but not
            // when only note items changed.
            if (change.SingerTrackChanged || change.ItemsChanged || change.MIDITrackChanged)
            {
                tracksView?.LyricChange(m_music_grid.model.GetSingerList());
                m_music_grid.FreshSingStyle();
                if (!change.ItemsChanged)
                {
                    toneEdit.EditMode();
                }
                controlbar.ParaMode.IsChecked = false;
            }

            if (change.KeyboardSettingsChanged)
            {
                // Keyboard settings change how tracks are displayed; the key display is then
                // updated from the selected track, if any.
                m_music_grid.model.TrackDisplayModeChange(current.BeatItemsTracks);
                var item = m_music_grid.model.GetSelectedSinger();
                if (item != null)
                {
                    ChnageKeyDisplay(item.baseKeyMode, item.keyTypeMode);
                    m_music_grid.FreshSingStyle();
                }
            }

            if (change.AIAssistInfoChanged)
            {
                // Switching to an AI project resets the horizontal scroll and centres the view
                // vertically on row 32 of the simple editor, e.g. m_simpleEditHeight 20 and a
                // 600-pixel viewport scroll to 640 - 300 = 340.
                if (file_.IsAIProject)
                {
                    m_music_grid.SetBasicMode(false);
                    NoteCanvasScrollViewer.ScrollToHorizontalOffset(0);
                    NoteCanvasScrollViewer.ScrollToVerticalOffset(m_music_grid.model.m_simpleEditHeight * 32 - NoteCanvasScrollViewer.ActualHeight / 2);
                }
                else
                {
                    m_music_grid.SetAdvMode();
                }

                m_music_grid_tittle.SetAiMode(file_.IsAIProject);
                tracksView.m_music_grid_tittle.SetAiMode(file_.IsAIProject);

                // With exactly one singer track carrying AI assist data, that track is selected
                // and the grid is loaded with its start, base key, tonics and sections.
                if (current.SingerTracks.Count == 1 && current.SingerTracks[0].AIAssistInfo != null)
                {
                    m_music_grid.model.SelectSinger(current.SingerTracks[0].TrackID);
                    m_music_grid.model.TrackDisplayModeChange(current.BeatItemsTracks);   // 这个地方主要是设置为单键模式，全部设置一下，不然钢琴滚动就只有中间有键
                    m_music_grid.InitBasicModeData(current.SingerTracks[0].AIAssistInfo.Start, current.SingerTracks[0].AIAssistInfo.BaseKey, current.SingerTracks[0].AIAssistInfo.Tonics, current.SingerTracks[0].AIAssistInfo.Sections);
                }
            }
        }

        private void ChnageKeyDisplay(dalroren.components.Piano.BaseKeyMode mode, dalroren.components.Piano.KeyTypeMode type)
        {
            m_piano.ChangeDisplay(mode, type);
            m_music_grid.musicGridBackImage.InvalidateVisual();

            // For base key C or any AI project the key-type toggle is checked and hidden;
            // otherwise it is checked unless the mode is Simple, and visible unless the mode is
            // Beat.
            if (mode == dalroren.components.Piano.BaseKeyMode.C || file_.IsAIProject)
            {
                KeyTypeMode.IsChecked = true;
                KeyTypeMode.Visibility = Visibility.Hidden;
            }
            else
            {
                KeyTypeMode.IsChecked = type != dalroren.components.Piano.KeyTypeMode.Simple;
                KeyTypeMode.Visibility = type != dalroren.components.Piano.KeyTypeMode.Beat ? Visibility.Visible : Visibility.Hidden;
            }

            // The control bar shows the key signature as a text name produced by the piano
            // control.
            controlbar.UpdateKeySignature(m_piano.BaseKeyModeToString(mode));
        }

        private void ScaleX_ValueChanged(object sender, RoutedPropertyChangedEventArgs<double> e)
        {
            var t = sender as Slider;
            double val = t.Value;
            // Maps the slider linearly onto a zoom factor from 1 to 9, e.g. a 0–100 slider at 50
            // gives 1 + 50 * 8 / 100 = 5.
            xScale = 1.0 + (val - t.Minimum) * 8.0 / (t.Maximum - t.Minimum);

            m_music_grid.ChangeScale(xScale, yScale);
            toneEdit.ChangeScale(xScale, yScale);

            // Rescales the remembered canvas width from the old zoom to the new, e.g. 3000 at zoom
            // 1 becomes 6000 at zoom 2; the bar canvas gets the same width.
            note_canvas_width_ = note_canvas_width_ / lastXScale * xScale;
            // 有的情况下，NoteCanvas.Width必须大于BarCanvas.Width
            note_size_change_self_ = true;
            NoteCanvas.Width = note_canvas_width_;
            note_size_change_self_ = false;

            BarCanvas.Width = note_canvas_width_;
            m_music_grid_tittle.ChangeScale(xScale, yScale);

            // With left Ctrl held, zoom is anchored at the pointer if it lies inside the viewer
            // (excluding the bottom 17 pixels), otherwise at the viewport centre, so the content
            // under the anchor stays put. E.g. scroll 400, anchor 300, zoom 1 to 2: (400 + 300) *
            // 2 = 1400, new scroll 1100.
            if (Keyboard.IsKeyDown(Key.LeftCtrl))
            {
                Point p = Mouse.GetPosition(NoteCanvasScrollViewer);
                double offset = NoteCanvasScrollViewer.ActualWidth / 2;
                if (p.X > 0 && p.X < NoteCanvasScrollViewer.ActualWidth && p.Y > 0 && p.Y < NoteCanvasScrollViewer.ActualHeight - 17)
                {
                    offset = p.X;
                }
                double new_scroll_offset = (scroll_offset_ + offset) / lastXScale * xScale;
                scroll_offset_ = new_scroll_offset - offset;
                NoteCanvasScrollViewer.ScrollToHorizontalOffset(scroll_offset_);
                BarCanvasScrollViewer.ScrollToHorizontalOffset(scroll_offset_);
            }
            // Must run after the scroll arithmetic above, which still needs the previous factor.
            lastXScale = xScale;

            tracksView.SetSourceArea(
                NoteCanvas.ActualHeight,
                NoteCanvas.ActualWidth,
                BarCanvasScrollViewer.ActualWidth,
                PianoPanelScrollViewer.ActualHeight,
                BarCanvasScrollViewer.HorizontalOffset,
                PianoPanelScrollViewer.VerticalOffset,
                xScale,
                yScale);
        }

        private void ScaleY_ValueChanged(object sender, RoutedPropertyChangedEventArgs<double> e)
        {
            Slider t = sender as Slider;
            double val = t.Value;
            // Maps the slider linearly onto a zoom factor from 1 to 5.
            yScale = 1.0 + (val - t.Minimum) * 4.0 / (t.Maximum - t.Minimum);

            m_music_grid.ChangeScale(xScale, yScale);
            toneEdit.ChangeScale(xScale, yScale);
            // The note canvas height is rescaled only once it has a laid-out height, since scaling
            // a zero height would keep it at zero.
            if (NoteCanvas.ActualHeight > 0)
            {
                NoteCanvas.Height = NoteCanvas.ActualHeight / lastYScale * yScale;
            }
            m_piano.ChangeScale(1, yScale);
            // The piano panel is resized directly from its fixed unscaled height so it lines up
            // with the note rows.
            PianoPanel.Height = 1296 * yScale;

            lastYScale = yScale;

            tracksView.SetSourceArea(
                NoteCanvas.ActualHeight,
                NoteCanvas.ActualWidth,
                BarCanvasScrollViewer.ActualWidth,
                PianoPanelScrollViewer.ActualHeight,
                BarCanvasScrollViewer.HorizontalOffset,
                PianoPanelScrollViewer.VerticalOffset,
                xScale,
                yScale);
        }

        private void NoteCanvasScrollViewer_ScrollChanged(object sender, ScrollChangedEventArgs e)
        {
            // The offset is recorded before the source check so the Ctrl zoom anchor in
            // ScaleX_ValueChanged always works from the latest position.
            scroll_offset_ = NoteCanvasScrollViewer.HorizontalOffset;

            // ScrollChanged bubbles up from nested scroll viewers; only changes of this viewer
            // itself are propagated.
            if (e.OriginalSource != sender) return;

            // The bar ruler follows horizontally and the piano follows vertically; the change
            // checks in the piano handler stop the echo once the offsets match.
            if (e.HorizontalChange != 0)
                BarCanvasScrollViewer.ScrollToHorizontalOffset(e.HorizontalOffset);
            if (e.VerticalChange != 0)
                PianoPanelScrollViewer.ScrollToVerticalOffset(e.VerticalOffset);

            if (e.VerticalChange != 0 || e.HorizontalChange != 0)
            {
                tracksView.SetSourceArea(
                    NoteCanvas.ActualHeight,
                    NoteCanvas.ActualWidth,
                    BarCanvasScrollViewer.ActualWidth,
                    PianoPanelScrollViewer.ActualHeight,
                    NoteCanvasScrollViewer.HorizontalOffset,
                    NoteCanvasScrollViewer.VerticalOffset,
                    xScale,
                    yScale);
            }

            if (e.HorizontalChange != 0 || e.VerticalChange != 0)
            {
                // All renderers draw only the visible rectangle, so a scroll hands them the new
                // viewport in content coordinates, and the tone editor and volume lane follow the
                // offset.
                Rect new_init_rect = new Rect(e.HorizontalOffset,
                    e.VerticalOffset,
                    NoteCanvasScrollViewer.ActualWidth,
                    NoteCanvasScrollViewer.ActualHeight);
                ResetRenderRect(new_init_rect);
                toneEdit.SetOffset(e.HorizontalOffset, e.VerticalOffset);
                VolumeScrollViewer.ScrollToHorizontalOffset(e.HorizontalOffset);
            }
        }

        private void PianoPanelScrollViewer_ScrollChanged(object sender, ScrollChangedEventArgs e)
        {
            // Vertical scrolling on the piano drives the note viewer, which then updates the other
            // views.
            if (e.OriginalSource != sender) return;

            if (e.VerticalChange != 0)
                NoteCanvasScrollViewer.ScrollToVerticalOffset(e.VerticalOffset);
        }

        private void BarCanvasScrollViewer_ScrollChanged(object sender, ScrollChangedEventArgs e)
        {
            // Horizontal ruler scrolling drives the note viewer and refreshes the tempo labels and
            // ruler render area for the new offset.
            if (e.HorizontalChange != 0)
            {
                NoteCanvasScrollViewer.ScrollToHorizontalOffset(e.HorizontalOffset);
                m_music_grid_tittle.SetShowInfo(e.HorizontalOffset, tempoInfo, timeSignatureInfo);
                Rect init_rect = new Rect(e.HorizontalOffset, e.VerticalOffset, BarCanvasScrollViewer.ActualWidth, BarCanvasScrollViewer.ActualHeight);
                m_music_grid_tittle.SetRenderRect(init_rect);
            }
        }

        private void MusicGrid_MouseMove(object sender, MouseEventArgs e)
        {
            // Only the Y position is used, to highlight the piano key in the hovered row.
            Point pos = e.GetPosition(NoteCanvas);
            // tone编辑界面，无法使用NoteCanvas，因为编辑界面的宽度有一定的限制导致无法完全显示页面的矩形框，因此需要以总编显示区唯一参照物进行坐标处理，需要转换一下。
            m_piano.CheckHover((int)pos.Y);
        }

        /// <summary>
        /// Grows both canvases only when the requested width exceeds both the laid-out and the
        /// assigned NoteCanvas width, so it never shrinks them; the overview ruler and overlay are
        /// updated to match.
        /// </summary>
        private void AddWidth(double width)
        {
            if (width > NoteCanvas.ActualWidth && width > NoteCanvas.Width)
            {
                NoteCanvas.Width = width;
                BarCanvas.Width = width;

                tracksView.TickViewWidth = width / tickViewScaleWidth;
                tracksView.SetSourceArea(
                NoteCanvas.ActualHeight,
                NoteCanvas.Width,
                BarCanvasScrollViewer.ActualWidth,
                PianoPanelScrollViewer.ActualHeight,
                BarCanvasScrollViewer.HorizontalOffset,
                PianoPanelScrollViewer.VerticalOffset,
                xScale,
                yScale);
            }
        }

        // 发现宽度变大了以后，隐藏曲线视图会变问题，原因是宽度墙都过程中，NoteCanvas宽度变大了，但是此时的NoteCanvas.ActualWidth还是原来的宽度，要等到下次调用Window_SizeChanged的话才会触发曲线的更新，导致这个问题
        // 因此在这个地方添加根据ActualWidth的宽度控制NoteCanvas宽度的过程，这样的话就不会出现曲线的问题，同时达到和上次差不多的效果了，表现得是NoteCanvas的初始化过程。
        private void Window_SizeChanged(object sender, SizeChangedEventArgs e)
        {
            // Keeps both canvases at least as wide as the window minus 109 pixels.
            if (NoteCanvas.Width < ActualWidth - 109)
            {
                NoteCanvas.Width = ActualWidth - 109;
            }
            if (BarCanvas.Width < ActualWidth - 109)
            {
                BarCanvas.Width = ActualWidth - 109;
            }

            // While the guide is showing, its highlight is recomputed on the dispatcher after the
            // resize has been laid out.
            if (guide_canvas.Visibility == Visibility.Visible)
            {
                Dispatcher.InvokeAsync(() => { ShowGuide(); });
            }
        }

        // 记录用户改变的窗口设置
        private void NoteCanvas_SizeChanged(object sender, SizeChangedEventArgs e)
        {
            // The handler may also be attached to other canvases; only NoteCanvas size changes not
            // made by the zoom code update the remembered width.
            if ((sender as Canvas) == NoteCanvas)
            {
                if (!note_size_change_self_)
                {
                    note_canvas_width_ = e.NewSize.Width;
                }
            }

            tracksView.SetSourceArea(
                NoteCanvas.ActualHeight,
                NoteCanvas.ActualWidth,
                BarCanvasScrollViewer.ActualWidth,
                PianoPanelScrollViewer.ActualHeight,
                BarCanvasScrollViewer.HorizontalOffset,
                PianoPanelScrollViewer.VerticalOffset,
                xScale,
                yScale);
        }

        private void OnThumbnailWidthChanged(object sender, double width)
        {
        }

        private void ScrollToEdit(Rect rect, string singer)
        {
            // The scroll runs later on the dispatcher queue instead of inside the model's event.
            Dispatcher.InvokeAsync(() => { SafeScrollToEdit(rect, singer); });
        }

        private void SafeScrollToEdit(Rect rect, string singer)
        {
            // An empty singer id leaves the selection alone; otherwise the track is selected and
            // the overview moves to it.
            tracksView.UpdateLayout();
            if (singer.Length > 0)
            {
                m_music_grid.model.SelectSinger(singer);
                tracksView.MoveToSinger(m_music_grid.model.m_tes.select_singer);
            }

            double x = rect.Left;
            double y = rect.Top;

            // The target keeps 50 pixels of margin on the left, floored at 0.
            double scroll_to_x = x > 50 ? x - 50 : 0;

            // Nothing is scrolled when the rectangle's top-left corner is already inside the
            // viewport; otherwise it is shown 50 pixels from the left and centred vertically.
            if (x > NoteCanvasScrollViewer.ContentHorizontalOffset && x < NoteCanvasScrollViewer.ContentHorizontalOffset + NoteCanvasScrollViewer.ActualWidth
                && y > NoteCanvasScrollViewer.ContentVerticalOffset && y < NoteCanvasScrollViewer.ContentVerticalOffset + NoteCanvasScrollViewer.ActualHeight)
            {
                return;
            }
            NoteCanvasScrollViewer.ScrollToHorizontalOffset(scroll_to_x);
            NoteCanvasScrollViewer.ScrollToVerticalOffset(y - NoteCanvasScrollViewer.ActualHeight / 2);
        }

        private void OnClosing(object sender, CancelEventArgs e)
        {
            // With unsaved changes the user chooses: Cancel keeps the window open, Yes saves and
            // keeps it open if saving fails, No closes without saving.
            if (file_ != null && file_.DataChanged)
            {
                KMessageBox.Result ret = KMessageBox.Show("是否保存当前工程并退出？", "当前工程未保存", KMessageBox.Button.YesNoCancel);
                if (ret == KMessageBox.Result.Cancel)
                {
                    e.Cancel = true;
                    return;
                }
                else if (ret == KMessageBox.Result.Yes)
                {
                    if (!file_.Save())
                    {
                        e.Cancel = true;
                        return;
                    }
                }
            }
        }

        private void TracksView_Loaded(object sender, RoutedEventArgs e)
        {
            // tracksView加载的时候可能尺子比较长，为了设置的宽度合适，需要计算一下。
            if (sender is dalroren.components.TracksView && tracksView.TickViewWidth > 0 && TemopoWidth < tracksView.TickViewWidth * tickViewScaleWidth)
            {
                // Only ever raises TemopoWidth, so the main width covers the overview ruler at
                // twice its width; the setter writes the same TickViewWidth back.
                TemopoWidth = tracksView.TickViewWidth * tickViewScaleWidth;
            }
        }

        private void PianoPanelScrollViewer_SizeChanged(object sender, SizeChangedEventArgs e)
        {
            // PianoPanelScrollViewer的大小变化的时候，需要刷新一下，覆盖层的大小。
            tracksView.SetSourceArea(
                NoteCanvas.ActualHeight,
                NoteCanvas.ActualWidth,
                BarCanvasScrollViewer.ActualWidth,
                PianoPanelScrollViewer.ActualHeight,
                BarCanvasScrollViewer.HorizontalOffset,
                PianoPanelScrollViewer.VerticalOffset,
                xScale,
                yScale);
        }

        private void BarCanvasScrollViewer_SizeChanged(object sender, SizeChangedEventArgs e)
        {
            // BarCanvasScrollViewer的大小变化的时候，需要刷新一下，覆盖层的大小。
            tracksView.SetSourceArea(
                NoteCanvas.ActualHeight,
                NoteCanvas.ActualWidth,
                BarCanvasScrollViewer.ActualWidth,
                PianoPanelScrollViewer.ActualHeight,
                BarCanvasScrollViewer.HorizontalOffset,
                PianoPanelScrollViewer.VerticalOffset,
                xScale,
                yScale);
        }

        /// <summary>
        /// Gives each renderer the same visible rectangle in note-canvas content coordinates.
        /// </summary>
        private void ResetRenderRect(Rect rect)
        {
            m_music_grid.SetRenderRect(rect);
            musicGridMidiInput.SetRenderRect(rect);
            m_music_grid_tittle.SetRenderRect(rect);
            VolumeCanvas.SetRenderRect(rect);
            toneEdit.SetRenderRect(rect);
        }

        private void NoteCanvasScrollViewer_SizeChanged(object sender, SizeChangedEventArgs e)
        {
            // scollviewer的大小变化的时候，需要刷新一下，每个渲染器的大小。
            Rect init_rect = new Rect(NoteCanvasScrollViewer.HorizontalOffset,
                NoteCanvasScrollViewer.VerticalOffset,
                NoteCanvasScrollViewer.ActualWidth,
                NoteCanvasScrollViewer.ActualHeight);
            ResetRenderRect(init_rect);
        }

        private void MainForm_Loaded(object sender, RoutedEventArgs e)
        {
            TitleBar.HeaderAlignment = HorizontalAlignment.Left;
            // 通过命令行参数打开工程文件
            var cmdArgs = System.Environment.GetCommandLineArgs();
            // Exactly one argument after the executable path is treated as a project file to open
            // on startup.
            if (cmdArgs.Length == 2)
            {
                var filePath = cmdArgs[1];
                if (!string.IsNullOrEmpty(filePath))
                {
                    file_?.OpenFile(filePath);
                }
            }
        }

        private void MainForm_Closed(object sender, EventArgs e)
        {
            // Releases playback when the window has closed.
            PlaybackControl.Get().Clear(true);
        }

        private void m_music_grid_Loaded(object sender, RoutedEventArgs e)
        {
            // Centres the grid vertically once both heights are known.
            NoteCanvasScrollViewer.ScrollToVerticalOffset((m_music_grid.ActualHeight - NoteCanvasScrollViewer.ActualHeight) / 2);
        }

        private void Controlbar_Loaded(object sender, RoutedEventArgs e)
        {
        }

        private void keySignature_Click(object sender, RoutedEventArgs e)
        {
            // Key signatures are not edited in AI projects or when no track is selected.
            if (file_ == null || file_.IsAIProject)
            {
                return;
            }

            SingerItem singer = m_music_grid.model.GetSelectedSinger();
            if (singer == null)
            {
                return;
            }

            KeySignatureSetting dlg = new KeySignatureSetting(m_piano.BaseKeyModeToString(singer.baseKeyMode), singer.keyTypeMode);
            dlg.WindowStartupLocation = WindowStartupLocation.CenterOwner;
            dlg.Owner = Application.Current.MainWindow;
            if (dlg.ShowDialog() == true)
            {
                // The chosen key name is converted back to a display base-key mode and applied
                // through the grid model.
                m_music_grid.model.ChangeDisplayBaseKey(dalroren.components.Piano.GetDisplayBaseKeyMode(dlg.select.Name));
            }
        }

        private void OnImportedMIDII(string path)
        {
            string category_str = "顶部功能";
            Dictionary<string, string> extra_datas = new Dictionary<string, string>();
            extra_datas["savr2"] = path;

            // Records a successful MIDI import with the file path.
            Statistics.StatisticsService.GetInstance().Post(Statistics.StatisticsID.InserMIDICommandSucess, "统计", "导入midi成功", category_str, extra_datas);
        }

        // 加载进来以后有一个建议值，选择一个合适的denominator
        private void OnLoadedMIDI(string track_id, string path, List<BeatItem> item_list, TempoMap tempo_map)
        {
            string category_str = "顶部功能";
            Dictionary<string, string> extra_datas = new Dictionary<string, string>();
            extra_datas["savr2"] = path;

            // Records the insert, then suggests a finer note length for the loaded notes.
            Statistics.StatisticsService.GetInstance().Post(Statistics.StatisticsID.InserMIDICommandSucess, "统计", "插入midi成功", category_str, extra_datas);

            // 让denominator自动设置为方便midi场景下操作的denominator值，如果小于现有的denominator的话，就不修改了
            if (item_list.Count <= 0) return;

            // 先找最小值.
            int min_duration = item_list[0].Duration;
            // Finds the shortest note duration in ticks; an empty list has already returned.
            foreach (var item in item_list)
            {
                if (item.Duration < min_duration)
                {
                    min_duration = item.Duration;
                }
            }

            // A shortest duration of zero or less leaves the denominator alone and avoids dividing
            // by it.
            if (min_duration <= 0) return;

            // Notes per whole note: ticks per quarter times four over the shortest duration, e.g.
            // 480 * 4 / 120 = 16. The result is rounded up to the next of 4, 8, 16, 32, 64 or 128,
            // e.g. 24 becomes 32.
            int new_denominator = ((TicksPerQuarterNoteTimeDivision)tempo_map.TimeDivision).TicksPerQuarterNote * 4 / min_duration;
            if (new_denominator <= 4)
            {
                new_denominator = 4;
            }
            else if (new_denominator <= 8)
            {
                new_denominator = 8;
            }
            else if (new_denominator <= 16)
            {
                new_denominator = 16;
            }
            else if (new_denominator <= 32)
            {
                new_denominator = 32;
            }
            else if (new_denominator <= 64)
            {
                new_denominator = 64;
            }
            else
            {
                new_denominator = 128;
            }

            // The suggestion is applied only when it is finer than the current denominator; a
            // coarser suggestion is ignored.
            if (new_denominator > controlbar.Denominator)
            {
                controlbar.SetDenominator(new_denominator);
            }
        }

        private void SetSimpleDenominator(int denominator)
        {
            controlbar.SetDenominator(denominator);
        }

        public void NormolMode()
        {
            // Leaving the guide starts a new project and hides the guide overlay.
            file_.NewProject();
            guide_canvas.Visibility = Visibility.Hidden;
        }

        // 帮助模式
        public void HelpMode()
        {
            // The user may decline saving the current project, which cancels entering help mode.
            if (!file_.RequestToSave("是否保存当前工程并打开帮助？"))
            {
                return;
            }

            file_.NewProject();
            // The overlay is created once per help session and dropped again by its exit handler.
            if (user_help_ == null)
            {
                user_help_ = new dalroren.components.UserHelper();
                user_help_.MainWindow = this;
                // Relies on the fresh project having a singer track; the overlay is given that
                // track's id.
                SingerTrack trk = file_.SingerTracks.FirstOrDefault();
                user_help_.SingerTrackID = trk.TrackID;

                main_canvas.Children.Add(user_help_);
                Canvas.SetZIndex(user_help_, 100);
                // Binds the overlay one-way to the canvas's laid-out size so it covers the whole
                // canvas.
                Binding width_bind = new Binding()
                {
                    Source = main_canvas,
                    Path = new PropertyPath(Canvas.ActualWidthProperty),
                    Mode = BindingMode.OneWay
                };
                BindingOperations.SetBinding(user_help_, FrameworkElement.WidthProperty, width_bind);
                Binding height_bind = new Binding()
                {
                    Source = main_canvas,
                    Path = new PropertyPath(Canvas.ActualHeightProperty),
                    Mode = BindingMode.OneWay
                };
                BindingOperations.SetBinding(user_help_, FrameworkElement.HeightProperty, height_bind);

                // Exiting hides and removes the overlay and clears the field, so IsInHelpMode
                // turns false and the next HelpMode builds a new overlay.
                user_help_.ExitEvent += delegate (object s, EventArgs e)
                {
                    if (user_help_ != null)
                    {
                        user_help_.Visibility = Visibility.Hidden;
                        main_canvas.Children.Remove(user_help_);
                        user_help_ = null;
                    }
                };
            }
            // Every entry into help mode starts at the first page.
            user_help_.ShowPage(0);
            user_help_.Visibility = Visibility.Visible;
        }

        // 引导模式
        public void GuideMode()
        {
            if (!file_.RequestToSave("是否保存当前工程并打开范例？"))
            {
                return;
            }

            try
            {
                // The example description is read from Resources/Example.json beside the
                // executable; only the first entry's ProjectFile and Tips are used.
                string dir = Path.GetDirectoryName(Process.GetCurrentProcess().MainModule.FileName);
                string file = Path.Combine(dir, "Resources", "Example.json");
                using (FileStream s = new FileStream(file, FileMode.Open, FileAccess.Read))
                using (StreamReader sr = new StreamReader(s, Encoding.UTF8))
                using (JsonTextReader jsonReader = new JsonTextReader(sr))
                {
                    if (JToken.Load(jsonReader) is JObject myJObject)
                    {
                        // 以此读取json中的数据并转成string
                        JArray examples = myJObject.Value<JArray>("Examples");
                        string project_file = (examples == null || examples.Count == 0) ? null : examples[0].Value<string>("ProjectFile");
                        // The guide is shown only if the project opens and the entry has at least
                        // one tip; every other outcome, including any exception, falls through to
                        // the error message.
                        if (!string.IsNullOrEmpty(project_file) && file_.OpenFile(Path.Combine(dir, "Resources", project_file), false))
                        {
                            JArray tips = examples[0].Value<JArray>("Tips");
                            if (tips != null && tips.Count > 0)
                            {
                                guide_pop.InitGuideList(tips);

                                guide_canvas.Visibility = Visibility.Visible;
                                // Both scale values are set to 0, and the first tip is drawn after
                                // layout on the dispatcher.
                                NoteCanvasScrollViewer.ScaleYValue = 0;
                                NoteCanvasScrollViewer.ScaleXValue = 0;

                                Dispatcher.InvokeAsync(() => { ShowGuide(); });
                                return;
                            }
                        }
                    }
                }
            }
            catch (Exception e) { Logger.Error(e); }

            Logger.Error("无法打开范例");
            KMessageBox.Show("无法打开范例", "出错了");
        }

        public void ShowGuide()
        {
            // With no tracks there is nothing to guide; otherwise the first track is activated
            // before each step is drawn.
            var singers = m_music_grid.model.GetSingerList();
            if (singers.Count <= 0)
            {
                return;
            }

            ChangedActivedSinger(null, singers.Keys[0]);

            // A step index past the end of the list draws nothing.
            if (guide_pop.current_index >= guide_pop.guide_list.Count)
            {
                return;
            }

            var sinfo = guide_pop.guide_list[guide_pop.current_index];
            double left = sinfo.left;
            double top = sinfo.top;
            double width = sinfo.width;
            var pic = sinfo.pic;
            UpdateLayout();

            guide_bk.Rect = new Rect(0, -1, main_canvas.ActualWidth, main_canvas.ActualHeight + 1);
            // A step whose midpoint is in the first half-viewport keeps scroll at 0 and is
            // highlighted at its own left; otherwise the step is scrolled to the centre. E.g.
            // viewport 800, left 900, width 200: mid 1000, scroll 600, highlight starts 300 pixels
            // into the viewer.
            var mid = left + width / 2;

            var note_canvas_point = NoteCanvasScrollViewer.TranslatePoint(new Point(), guide_canvas);
            double fore_left = left + note_canvas_point.X;

            if (mid < NoteCanvasScrollViewer.ActualWidth / 2)
            {
                NoteCanvasScrollViewer.ScrollToHorizontalOffset(0);
            }
            else
            {
                double hor_scroll = mid - NoteCanvasScrollViewer.ActualWidth / 2;
                NoteCanvasScrollViewer.ScrollToHorizontalOffset(hor_scroll);
                fore_left = note_canvas_point.X + (NoteCanvasScrollViewer.ActualWidth - width) / 2;
            }

            // The highlight never starts left of the note viewer's origin.
            if (fore_left < note_canvas_point.X)
            {
                fore_left = note_canvas_point.X;
            }

            NoteCanvasScrollViewer.ScrollToVerticalOffset(top);
            // Layout is forced after scrolling so the highlight is placed against the new
            // positions.
            UpdateLayout();
            // 高亮区域的宽度赋值为NoteCanvasScrollViewer的宽度和规定的宽度的最小值
            var fore_width = Math.Min(width, main_canvas.ActualWidth);
            guide_fore.Rect = new Rect(fore_left, note_canvas_point.Y, fore_width, NoteCanvasScrollViewer.ActualHeight);

            guide_border.Width = fore_width;
            guide_border.Height = NoteCanvasScrollViewer.ActualHeight;

            Canvas.SetLeft(guide_border, fore_left);
            Canvas.SetTop(guide_border, note_canvas_point.Y);

            if (string.IsNullOrEmpty(pic))
            {
                guide_pic.Visibility = Visibility.Hidden;
            }
            else
            {
                // A step's picture is loaded from Resources and placed at its offsets relative to
                // the highlight, clipped to its own size.
                string dir = Path.GetDirectoryName(Process.GetCurrentProcess().MainModule.FileName);
                guide_pic.Source = new BitmapImage(new Uri(Path.Combine(dir, "Resources", pic)));
                guide_pic.Visibility = Visibility.Visible;

                double pic_left = guide_pop.guide_list[guide_pop.current_index].pic_left;
                double pic_top = guide_pop.guide_list[guide_pop.current_index].pic_top;
                Canvas.SetLeft(guide_pic, fore_left + pic_left);
                Canvas.SetTop(guide_pic, note_canvas_point.Y + pic_top);
                guide_pic_clip.Rect = new Rect(0, 0, guide_pic.Source.Width, guide_pic.Source.Height);
            }

            // The tip popup is centred horizontally over the highlight and sits just above it.
            Canvas.SetLeft(guide_pop, fore_left - guide_pop.ActualWidth / 2 + fore_width / 2);
            Canvas.SetTop(guide_pop, note_canvas_point.Y - guide_pop.ActualHeight);
        }

        private void ToggleVolume_Checked(object sender, RoutedEventArgs e)
        {
            // The volume lane row is 72 pixels high when shown and collapsed to 0 when hidden.
            EditGrid.RowDefinitions[1].Height = new GridLength(72);
        }

        private void ToggleVolume_Unchecked(object sender, RoutedEventArgs e)
        {
            EditGrid.RowDefinitions[1].Height = new GridLength(0);
        }

        private void controlSelectButton_Click(object sender, RoutedEventArgs e)
        {
            volumePopup();
        }

        private void popupMidiControlSelect()
        {
            var item = m_music_grid.model.GetSelectedSinger(); ;
            if (item == null)
            {
                return;
            }

            // On confirmation the volume lane switches to the chosen controller number, and that
            // number is stored on the selected track.
            MidiControlSelect dlg = new MidiControlSelect(item.select_control);
            dlg.WindowStartupLocation = WindowStartupLocation.CenterOwner;
            if (dlg.ShowDialog() == true)
            {
                var se_control_type = dlg.select_type;
                if (se_control_type == null) return;

                VolumeCanvas.SetVelocityMode(false);
                VolumeCanvas.ResetControlKey((byte)se_control_type.event_number);
                volume_text.Text = se_control_type.cz_name;
                controlSelectButton.Content = "切换控制";
                item.select_control = se_control_type.event_number;
            }
        }

        // 控制 选择打开 关闭
        private void volumePopup()
        {
            // The button toggles the popup: a second click closes it.
            if (control_change_popup.IsOpen)
            {
                control_change_popup.IsOpen = false;
                return;
            }

            var item = m_music_grid.model.GetSelectedSinger();
            if (item == null)
            {
                return;
            }

            // SortedList orders by key, so the list shows -2 (open the selector), -1 (velocity),
            // then CC 7 and CC 64. The keys -1 and -2 are commands, not controller numbers;
            // SelectionChanged maps an index back through Keys.
            control_popup_list_items = new SortedList<int, string>();
            control_popup_list_items.Add(-1, "力度");
            control_popup_list_items.Add(-2, "选择控制器...");
            control_popup_list_items.Add(7, "CC 7 (音量)");
            control_popup_list_items.Add(64, "CC 64 (延音踏板)");

            control_change_list.ItemsSource = control_popup_list_items.Values;
            control_change_popup.IsOpen = true;
            // Clearing the selection lets the same entry be picked again next time.
            control_change_list.SelectedIndex = -1;
            control_change_popup_clip.Rect = new Rect(0, 0, control_change_list.ActualWidth - 1, control_change_list.ActualHeight - 1);
        }

        private void control_text_MouseUp(object sender, MouseButtonEventArgs e)
        {
            if (control_change_popup.IsOpen)
            {
                control_change_popup.IsOpen = false;
                return;
            }

            var item = m_music_grid.model.GetSelectedSinger();
            // Lists only controllers the selected track already uses and MidiControlChangeList
            // knows, after the velocity and selector entries.
            if (item == null || item.control_list.Count <= 0)
            {
                return;
            }

            control_popup_list_items = new SortedList<int, string>();
            control_popup_list_items.Add(-1, "力度");
            control_popup_list_items.Add(-2, "选择控制器...");

            foreach (var kv in item.control_list.Keys)
            {
                if (dalroren.MidiControl.MidiControlChangeList.Get().control_list.ContainsKey(kv))
                {
                    control_popup_list_items.Add(kv, dalroren.MidiControl.MidiControlChangeList.Get().control_list[kv].cz_name);
                }
            }
            control_change_list.ItemsSource = control_popup_list_items.Values;
            control_change_list.SelectedIndex = -1;
            control_change_popup.IsOpen = true;
            control_change_popup_clip.Rect = new Rect(0, 0, control_change_list.ActualWidth - 2, control_change_list.ActualHeight - 2);
        }

        /// <summary>
        /// Shared by both popups and read by SelectionChanged to turn a list index into a key; it
        /// is rebuilt each time a popup opens.
        /// </summary>
        private SortedList<int, string> control_popup_list_items;

        private void control_change_list_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            // Index -1 comes from the popups clearing the selection and is ignored.
            if (control_change_list.SelectedIndex == -1)
            {
                return;
            }

            int index = control_change_list.SelectedIndex;
            int select_item = control_popup_list_items.Keys[index];

            control_change_popup.IsOpen = false;

            var item = m_music_grid.model.GetSelectedSinger();
            if (item == null)
            {
                return;
            }

            control_text.Text = control_popup_list_items.Values[index];
            controlSelectButton.Content = "切换控制";

            // Key -1 switches the lane to note velocity, -2 opens the controller dialog, and any
            // other key is a controller number stored on the track.
            if (select_item == -1)
            {
                VolumeCanvas.SetVelocityMode(true);
                return;
            }
            else if (select_item == -2)
            {
                popupMidiControlSelect();
                return;
            }

            VolumeCanvas.SetVelocityMode(false);
            VolumeCanvas.ResetControlKey((byte)select_item);
            control_text.Text = dalroren.MidiControl.MidiControlChangeList.Get().control_list[select_item].cz_name;
            item.select_control = select_item;
        }

        private void MainForm_Drop(object sender, DragEventArgs e)
        {
            // Drops are refused in AI projects and during help mode.
            e.Effects = DragDropEffects.None;
            e.Handled = true;
            if (file_.IsAIProject || user_help_ != null)
            {
                return;
            }
            if (e.Data.GetDataPresent(DataFormats.FileDrop))
            {
                string[] files = e.Data.GetData(DataFormats.FileDrop) as string[];
                // Only the first file with a recognised extension is handled, then the method
                // returns. A project file asks to save first, and declining cancels the whole
                // drop.
                foreach (string file in files)
                {
                    string ext = Path.GetExtension(file);
                    switch (ext)
                    {
                        case ".gj":
                            if (!file_.RequestToSave(string.Empty))
                            {
                                return;
                            }

                            e.Effects = DragDropEffects.Copy;
                            file_?.OpenFile(file);
                            ResetState();
                            return;
                        case ".mid":
                            file_?.ImportMidi(file);
                            e.Effects = DragDropEffects.Copy;
                            ResetState();
                            return;
                        case ".mp3":
                        case ".wav":
                            file_?.AddAccompaniment(file);
                            e.Effects = DragDropEffects.Copy;
                            ResetState();
                            return;
                    }
                }
            }
        }

        private void MainForm_CanDrop(object sender, DragEventArgs e)
        {
            // Mirrors the Drop handler's checks so the cursor shows copy only for drops that would
            // be handled.
            e.Effects = DragDropEffects.None;
            e.Handled = true;
            if (file_.IsAIProject || user_help_ != null)
            {
                return;
            }
            if (e.Data.GetDataPresent(DataFormats.FileDrop))
            {
                string[] files = e.Data.GetData(DataFormats.FileDrop) as string[];
                foreach (string file in files)
                {
                    string ext = Path.GetExtension(file);
                    switch (ext)
                    {
                        case ".gj":
                        case ".mid":
                        case ".wav":
                        case ".mp3":
                            e.Effects = DragDropEffects.Copy;
                            return;
                    }
                }
            }
        }

        private void Reverb_SubmenuOpened(object sender, RoutedEventArgs e)
        {
            Model.UpdateReverbMenuItems();
        }

        public void ExitEditView()
        {
            ShowEditView(false);

            controlbar.ControlBarType = dalroren.components.ControlBarType.Normal;
        }

        private void ExitEditView_Click(object sender, EventArgs e)
        {
            ExitEditView();
        }

        private void KeyTypeMode_Click(object sender, RoutedEventArgs e)
        {
            // An unchecked toggle means simple mode, with black keys disabled.
            bool simple = KeyTypeMode.IsChecked == false;

            Statistics.StatisticsService.GetInstance().Post(Statistics.StatisticsID.KeyTypeModeClick, "点击", simple ? "禁用黑键" : "启用黑键", "钢琴黑键开关", null);

            ChangeKeyTypeMode(simple);
        }

        private void ChangeKeyTypeMode(bool simple)
        {
            // Simple mode removes notes outside the key, so it needs confirmation; refusing
            // re-checks the toggle and changes nothing.
            if (simple && KMessageBox.Show("简谱模式将删除调外音，是否继续？", "提醒", KMessageBox.Button.YesNo) != KMessageBox.Result.Yes)
            {
                KeyTypeMode.IsChecked = true;
                return;
            }

            m_music_grid.model.ChangeDisplayMode(simple, true);
            toneEdit.EditMode();
        }

        private void OnProjectTypeClicked(object sender, RoutedEventArgs e)
        {
            Dictionary<string, string> extra = new Dictionary<string, string>();
            // The click has already flipped IsChecked, so the statistic reflects the requested
            // state and the next line undoes the flip until the dialog confirms a change.
            extra["ivar1"] = ProjectTypeButton.IsChecked == true ? "1" : "2";
            Statistics.StatisticsService.GetInstance().Post(Statistics.StatisticsID.ProjectTypeButtonClick, "点击", "切换创作模式", "顶部功能", extra);

            ProjectTypeButton.IsChecked = !ProjectTypeButton.IsChecked;

            dalroren.components.ProjectTypeSwitch dlg = new dalroren.components.ProjectTypeSwitch();
            dlg.ProjectType = file_.Setting.ProjectType;
            dlg.WindowStartupLocation = WindowStartupLocation.CenterOwner;
            dlg.Owner = this;
            // The project type changes only when the dialog is confirmed with a different type;
            // the toggle then follows the file.
            if (dlg.ShowDialog() == true && dlg.ProjectType != file_.Setting.ProjectType)
            {
                Model.OnProjectTypeChanged(sender, dlg.ProjectType);
                ProjectTypeButton.IsChecked = file_.IsAIProject;
            }
        }

        private void OnTrackVolumeChanged(string track_id, StereoVolume volume)
        {
            // Any volume change may alter solo state, so the toggle is read back for the selected
            // track.
            Solo.IsChecked = file_ != null && file_.IsSolo(m_music_grid.model.m_tes.select_singer);
        }

        private void Solo_Click(object sender, RoutedEventArgs e)
        {
            if (file_ == null)
            {
                return;
            }
            // Applies the toggle's state to the selected track, then reads the result back from
            // the file.
            file_.Solo(m_music_grid.model.m_tes.select_singer, Solo.IsChecked == true);
            Solo.IsChecked = file_.IsSolo(m_music_grid.model.m_tes.select_singer);
        }
    }
}
