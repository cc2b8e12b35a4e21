/*
 * A WPF toolbar that shows the play position, tempo, time signature, key signature and play mode
 * through dependency properties, and turns clicks on its toggles and selectors into events for a
 * host to handle. The host first passes a tempo map through SetTempoInfo and then calls
 * OnDataChanged with each new position, and the bar:beat:tick stamp, the clock time, the beat and
 * the tempo are all derived from that map. Playing and loop state come from the PlaybackControl
 * singleton. The note-length selector is filled from a fixed list, and its starting choice comes
 * from the saved configuration.
 */
using dalroren.CommonControl;
using dalroren.Player;
using dalroren.Statistics;
using Melanchall.DryWetMidi.Interaction;
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using static dalroren.components.MusicGrid;

namespace dalroren.components
{
    public partial class ControlBar : UserControl
    {

        /// <summary>
        /// One entry in NoteSelector. Name is the text shown in the list and Denominator is the
        /// value read back through SelectedValue, as set up in the constructor.
        /// </summary>
        private class DenominatorInfo
        {
            public string Name
            {
                get; set;
            }
            public int Denominator
            {
                get; set;
            }
        }

        private const int MicrosecondsInMinute = 60000000;

        /// <summary>
        /// These are plain auto-properties with no change notification, so a binding only sees a
        /// value that was assigned before the DataContext was set.
        /// </summary>
        public ICommand PencilCommand { get; set; }

        public ICommand SelectCommand { get; set; }

        public ICommand InsertCommand { get; set; }

        public ICommand UndoCommand { get; set; }

        public ICommand RedoCommand { get; set; }

        public ICommand PlayPauseCommand { get; set; }

        public ICommand StopCommand { get; set; }

        public ICommand ToggleLoopCommand { get; set; }

        public ICommand PublicOpusCommand { get; set; }

        /// <summary>
        /// Each registration below passes OnValueChanged, which has an empty body, so a new value
        /// only reaches whatever is bound to the property.
        /// </summary>
        public static readonly DependencyProperty IsLoopPlayProperty = DependencyProperty.Register("IsLoopPlay", typeof(bool), typeof(ControlBar), new PropertyMetadata(false, new PropertyChangedCallback(OnValueChanged)));

        public static readonly DependencyProperty IsPlayingProperty = DependencyProperty.Register("IsPlaying", typeof(bool), typeof(ControlBar), new PropertyMetadata(false, new PropertyChangedCallback(OnValueChanged)));

        public static readonly DependencyProperty IsLoopBeginSetProperty = DependencyProperty.Register("IsLoopBeginSet", typeof(bool), typeof(ControlBar), new PropertyMetadata(false, new PropertyChangedCallback(OnValueChanged)));

        public static readonly DependencyProperty IsLoopEndSetProperty = DependencyProperty.Register("IsLoopEndSet", typeof(bool), typeof(ControlBar), new PropertyMetadata(false, new PropertyChangedCallback(OnValueChanged)));

        /// <summary>
        /// This default matches the bars:beats:ticks format that UpdateTimeStamp writes, with ticks
        /// padded to three digits.
        /// </summary>
        public static readonly DependencyProperty TimeStampProperty = DependencyProperty.Register("TimeStamp", typeof(string), typeof(ControlBar), new PropertyMetadata("0:0:000", new PropertyChangedCallback(OnValueChanged)));

        /// <summary>
        /// This default matches the minutes:seconds:milliseconds format that UpdateTimeStamp
        /// writes.
        /// </summary>
        public static readonly DependencyProperty AbsoluteTimeSpanProperty = DependencyProperty.Register("AbsoluteTimeSpan", typeof(string), typeof(ControlBar), new PropertyMetadata("0:0:000", new PropertyChangedCallback(OnValueChanged)));

        /// <summary>
        /// Tempo and Beat stay empty until OnDataChanged runs with a tempo map set.
        /// </summary>
        public static readonly DependencyProperty TempoProperty = DependencyProperty.Register("Tempo", typeof(string), typeof(ControlBar), new PropertyMetadata("", new PropertyChangedCallback(OnValueChanged)));

        public static readonly DependencyProperty KeySignatureProperty = DependencyProperty.Register("KeySignature", typeof(string), typeof(ControlBar), new PropertyMetadata("C", new PropertyChangedCallback(OnValueChanged)));

        public static readonly DependencyProperty BeatProperty = DependencyProperty.Register("Beat", typeof(string), typeof(ControlBar), new PropertyMetadata("", new PropertyChangedCallback(OnValueChanged)));

        /// <summary>
        /// PlayMode is replaced only by OnPlayModeChanged.
        /// </summary>
        public static readonly DependencyProperty PlayModeProperty = DependencyProperty.Register("PlayMode", typeof(string), typeof(ControlBar), new PropertyMetadata("钢琴", new PropertyChangedCallback(OnValueChanged)));

        public static readonly DependencyProperty ControlBarTypeProperty = DependencyProperty.Register("ControlBarType", typeof(ControlBarType), typeof(ControlBar),
            new PropertyMetadata(ControlBarType.Normal, new PropertyChangedCallback(OnValueChanged)));

        public static readonly DependencyProperty TrackNameProperty =
            DependencyProperty.Register("TrackName", typeof(string), typeof(ControlBar), new PropertyMetadata(string.Empty, new PropertyChangedCallback(OnValueChanged)));

        public static readonly DependencyProperty TrackImageProperty =
            DependencyProperty.Register("TrackImage", typeof(string), typeof(ControlBar), new PropertyMetadata(string.Empty, new PropertyChangedCallback(OnValueChanged)));

        public bool IsLoopPlay
        {
            get
            {
                return (bool)GetValue(IsLoopPlayProperty);
            }
            set
            {
                SetValue(IsLoopPlayProperty, value);
            }
        }

        public bool IsPlaying
        {
            get
            {
                return (bool)GetValue(IsPlayingProperty);
            }
            set
            {
                SetValue(IsPlayingProperty, value);
            }
        }

        public bool IsLoopBeginSet
        {
            get
            {
                return (bool)GetValue(IsLoopBeginSetProperty);
            }
            set
            {
                SetValue(IsLoopBeginSetProperty, value);
            }
        }

        public bool IsLoopEndSet
        {
            get
            {
                return (bool)GetValue(IsLoopEndSetProperty);
            }
            set
            {
                SetValue(IsLoopEndSetProperty, value);
            }
        }

        public string TimeStamp
        {
            get
            {
                return (string)GetValue(TimeStampProperty);
            }
            set
            {
                SetValue(TimeStampProperty, value);
            }
        }

        public string AbsoluteTimeSpan
        {
            get
            {
                return (string)GetValue(AbsoluteTimeSpanProperty);
            }
            set
            {
                SetValue(AbsoluteTimeSpanProperty, value);
            }
        }

        public string Tempo
        {
            get
            {
                return (string)GetValue(TempoProperty);
            }
            set
            {
                SetValue(TempoProperty, value);
            }
        }

        public string KeySignature
        {
            get
            {
                return (string)GetValue(KeySignatureProperty);
            }
            set
            {
                SetValue(KeySignatureProperty, value);
            }
        }

        public string Beat
        {
            get
            {
                return (string)GetValue(BeatProperty);
            }
            set
            {
                SetValue(BeatProperty, value);
            }
        }

        public string PlayMode
        {
            get
            {
                return (string)GetValue(PlayModeProperty);
            }
            set
            {
                SetValue(PlayModeProperty, value);
            }
        }

        public ControlBarType ControlBarType
        {
            get
            {
                return (ControlBarType)GetValue(ControlBarTypeProperty);
            }
            set
            {
                SetValue(ControlBarTypeProperty, value);
            }
        }

        public string TrackName
        {
            get
            {
                return (string)GetValue(TrackNameProperty);
            }
            set
            {
                SetValue(TrackNameProperty, value);
            }
        }

        public string TrackImage
        {
            get
            {
                return (string)GetValue(TrackImageProperty);
            }
            set
            {
                SetValue(TrackImageProperty, value);
            }
        }

        /// <summary>
        /// Null until SetTempoInfo is called. While it is null, OnDataChanged and UpdateTimeStamp
        /// return early, so the display keeps its defaults.
        /// </summary>
        private TempoMap tempo_map_
        {
            get; set;
        } = null;

        /// <summary>
        /// OnEditModeChanged sets this to Pen for pen mode and to None for select mode.
        /// </summary>
        private Cursor currentCursor_ = Cursors.None;

        /// <summary>
        /// The order matters: the entry at index i holds 2^(i+2). The SelectedIndex formula in the
        /// constructor relies on this order.
        /// </summary>
        private List<DenominatorInfo> denominator_info;

        /// <summary>
        /// Raised with the chosen denominator, for example 16, whenever NoteSelector's selection
        /// changes.
        /// </summary>
        public event EventHandler<int> OnDenominatorChanged;

        public event EventHandler<bool> OnLoopBeginChanged;

        public event EventHandler<bool> OnLoopEndChanged;

        /// <summary>
        /// Raised with the param-mode toggle's state after ParaMode_Click has flipped it.
        /// </summary>
        public event EventHandler<bool> OnMusicParamChanged;

        public event EventHandler OnWordsModeChanged;

        /// <summary>
        /// Raised with true or false by the triplet checkbox handlers.
        /// </summary>
        public event EventHandler<bool> OnTripletChanged;

        //退出编辑视图
        public event EventHandler OnExitEditViewClick;

        //修改音轨名称
        public event EventHandler EditTrackName;
        /// <summary>
        /// Raised from a mouse-down on the key signature element, with the MouseButtonEventArgs
        /// passed on as RoutedEventArgs.
        /// </summary>
        public event EventHandler<RoutedEventArgs> OnKeySignatureClick;

        public ControlBar()
        {
            // InitializeComponent must run before the lines below, because it creates
            // NoteSelector, Pencil and the other named elements they use.
            InitializeComponent();

            denominator_info = new List<DenominatorInfo>();
            //1/4 1/8 1/16 1/32 1/64 1/128
            denominator_info.Add(new DenominatorInfo()
            {
                Name = "4分音符",
                Denominator = 4,
            });
            denominator_info.Add(new DenominatorInfo()
            {
                Name = "8分音符",
                Denominator = 8,
            });
            denominator_info.Add(new DenominatorInfo()
            {
                Name = "16分音符",
                Denominator = 16,
            });
            denominator_info.Add(new DenominatorInfo()
            {
                Name = "32分音符",
                Denominator = 32,
            });
            denominator_info.Add(new DenominatorInfo()
            {
                Name = "64分音符",
                Denominator = 64,
            });
            denominator_info.Add(new DenominatorInfo()
            {
                Name = "128分音符",
                Denominator = 128,
            });
            // The display and value paths below let the list show Name while SelectedValue returns
            // Denominator.
            NoteSelector.ItemsSource = denominator_info;
            NoteSelector.DisplayMemberPath = "Name";
            NoteSelector.SelectedValuePath = "Denominator";
            // The saved denominator is turned into a list index as log2(d) - 2. For example, 16
            // gives 4 - 2 = 2, which is the 16th-note entry. A value that is not a power of two
            // truncates, so 12 gives about 1.58 and lands on index 1.
            NoteSelector.SelectedIndex = (int)(Math.Log(RegistryConfig.Default.Denominator, 2) - 2);

            // Keeps IsPlaying and IsLoopPlay in step with the player singleton, even when playback
            // is changed from somewhere other than this bar.
            PlaybackControl.Get().OnPlayingChanged += OnPlayingChanged;
            PlaybackControl.Get().OnLoopChanged += OnLoopChanged;

            // 命令属性在绑定读取之后才由主窗口设置，加载时再设置DataContext，让绑定重新读取
            Loaded += delegate { this.DataContext = this; };

            // Login.PublicOpus is a static event, so this handler can run whenever Login raises
            // it.
            Login.PublicOpus += Login_OnPublicOpus;

            // Starts in pen mode. Pencil is checked, Select is cleared and the cursor field is
            // set, but only if Pencil was not already checked.
            this.OnEditModeChanged(Pencil, MusicGrid.EditMode.pen);
        }

        /// <summary>
        /// PublicOpusCommand must be assigned before Login raises PublicOpus; otherwise the Execute
        /// call throws NullReferenceException.
        /// </summary>
        private void Login_OnPublicOpus(object sender, EventArgs e)
        {
            PublicOpusCommand.Execute(sender);
        }

        /// <summary>
        /// Unboxes SelectedValue. If nothing is selected, SelectedValue is null and the cast
        /// throws.
        /// </summary>
        public int Denominator
        {
            get
            {
                return (int)NoteSelector.SelectedValue;
            }
        }
        /// <summary>
        /// Searches the list in order and selects the first entry whose Denominator matches. A
        /// value not in the list, such as 12, leaves the current selection as it is.
        /// </summary>
        public void SetDenominator(int denominator)
        {
            for(int i = 0; i < denominator_info.Count; i++)
            {
                if (denominator == denominator_info[i].Denominator)
                {
                    NoteSelector.SelectedIndex = i;
                    return;
                }
            }
        }

        void OnEditTrackName(object sender, RoutedEventArgs e)
        {
            this.EditTrackName?.Invoke(sender, e);
        }

        /// <summary>
        /// Stores the map and refreshes every display field for the start of the piece.
        /// </summary>
        public void SetTempoInfo(TempoMap tempo_map)
        {
            tempo_map_ = tempo_map;
            OnDataChanged(this, TimeSpan.Zero);
        }

        public void UpdateKeySignature(string key_signature)
        {
            KeySignature = key_signature;
        }

        private void keySignature_MouseDown(object sender, MouseButtonEventArgs e)
        {
            OnKeySignatureClick?.Invoke(sender, e);
        }

        /// <summary>
        /// The signature matches an EventHandler&lt;TimeSpan&gt;, so this can be subscribed
        /// directly to a position event. The time is converted to a MetricTimeSpan, and the time
        /// signature and tempo are looked up at that point in the map.
        /// </summary>
        public void OnDataChanged(object sender, TimeSpan time)
        {
            if (tempo_map_ == null)
            {
                return;
            }
            UpdateTimeStamp(time);
            var ts = tempo_map_.GetTimeSignatureAtTime((MetricTimeSpan)time);
            UpdateBeat(ts.Numerator, ts.Denominator);
            // The tempo at the given time is converted to beats per minute, so a tempo change
            // partway through the piece shows once the position passes it.
            var speed = DryWetMidiUtilities.BeatsPerMinute(tempo_map_.GetTempoAtTime((MetricTimeSpan)time));
            UpdateTempo(speed);
        }

        private void UpdateTimeStamp(TimeSpan time)
        {
            if(tempo_map_ == null)
            {
                return;
            }
            // Converts clock time into musical position using the map's tempos and time
            // signatures. For example, in 4/4 at 120 BPM, 2.5 s becomes 1 bar and 1 beat with 0
            // ticks.
            var timespan = TimeConverter.ConvertTo<BarBeatTicksTimeSpan>((MetricTimeSpan)time, tempo_map_);
            // Beats is zero-based, so 1 is added for display, while Bars is shown as given. The
            // 2.5 s example therefore shows as "1:2:000".
            TimeStamp = string.Format("{0:D}:{1:D}:{2:D3}", timespan.Bars, timespan.Beats + (long)1, timespan.Ticks);
            // Hours are folded into minutes, so 1 h 2 min 3.045 s shows as "62:3:045". Days are
            // not included.
            AbsoluteTimeSpan = string.Format("{0:D}:{1:D}:{2:D3}", time.Minutes + time.Hours * 60, time.Seconds, time.Milliseconds);
        }

        private void UpdateTempo(double speed)
        {
            // Two decimal places with at least one integer digit, so 120 shows as "120.00" and 0.5
            // shows as "0.50".
            Tempo = speed.ToString("#0.00");
        }
        private void UpdateBeat(int numerator, int denominator)
        {
            // Shown as numerator over denominator, for example "3/4".
            Beat = string.Format("{0}/{1}", numerator, denominator);
        }

        public void OnPlayModeChanged(object sender, string playmode)
        {
            PlayMode = playmode;
        }

        private void NoteSelector_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            OnDenominatorChanged?.Invoke(this, (int)NoteSelector.SelectedValue);
        }

        /// <summary>
        /// Acts only when the target toggle is not already checked. The two toggles are kept
        /// mutually exclusive by hand, and modes other than pen and select are ignored.
        /// </summary>
        public void OnEditModeChanged(object sender, EditMode mode)
        {
            if (mode == EditMode.pen)
            {
                if (!Pencil.IsChecked)
                {
                    Pencil.IsChecked = true;
                    Select.IsChecked = false;
                    currentCursor_ = Cursors.Pen;
                    return;
                }
            }
            else if (mode == EditMode.select)
            {
                if (!Select.IsChecked)
                {
                    Select.IsChecked = true;
                    Pencil.IsChecked = false;
                    currentCursor_ = Cursors.None;
                }
            }
        }

        public void OnInsertModeChanged(object sender, bool insert)
        {
            Insert.IsChecked = insert;
        }

        private void OnPlayingChanged(object sender, bool playing)
        {
            IsPlaying = playing;
        }

        private void OnLoopChanged(object sender, bool loop)
        {
            IsLoopPlay = loop;
        }

        /// <summary>
        /// Handles the user's click on the loop-begin toggle. Its checked state is copied to
        /// IsLoopBeginSet and then passed on to listeners.
        /// </summary>
        private void OnLoopBeginSetChanged(object sender, RoutedEventArgs e)
        {
            var act = LoopBegin.IsChecked == true;
            IsLoopBeginSet = act;
            OnLoopBeginChanged?.Invoke(sender, act);
        }

        private void OnLoopEndSetChanged(object sender, RoutedEventArgs e)
        {
            var act = LoopEnd.IsChecked == true;
            IsLoopEndSet = act;
            OnLoopEndChanged?.Invoke(sender, act);
        }

        /// <summary>
        /// Called from outside to set the loop-begin state. It updates the property and raises the
        /// same event as a user click would.
        /// </summary>
        public void OnLoopBeginSet(object sender, bool set)
        {
            IsLoopBeginSet = set;
            OnLoopBeginChanged?.Invoke(sender, set);
        }

        public void OnLoopEndSet(object sender, bool set)
        {
            IsLoopEndSet = set;
            OnLoopEndChanged?.Invoke(sender, set);
        }

        /// <summary>
        /// Insert mode, param mode and note-length selection are enabled only for FREE projects and
        /// disabled for every other type.
        /// </summary>
        public void ChnageProjectType(ProjectType type)
        {
            Insert.IsEnabled = type == ProjectType.FREE;
            ParaMode.IsEnabled = type == ProjectType.FREE;
            NoteSelector.IsEnabled = type == ProjectType.FREE;
        }

        private static void OnValueChanged(DependencyObject dpobj, DependencyPropertyChangedEventArgs e)
        {

        }

        private void ParaMode_Click(object sender, RoutedEventArgs e)
        {
            // The statistics post is sent before the state changes, so it records the click
            // itself.
            StatisticsService.GetInstance().Post(StatisticsID.ParaModeClick, "点击", "调参模式", "音频编辑", null);
            // The toggle is flipped here before the event is raised, so listeners receive the new
            // state.
            ParaMode.IsChecked = !ParaMode.IsChecked;
            OnMusicParamChanged?.Invoke(sender, ParaMode.IsChecked);
        }

        private void WordsMode_Click(object sender, RoutedEventArgs e)
        {
            OnWordsModeChanged?.Invoke(sender, e);
        }

        /// <summary>
        /// The bool argument is ignored; listeners always get true from this handler and false from
        /// the unchecked one.
        /// </summary>
        private void NoteSelector_CheckBoxChecked(object sender, bool e)
        {
            if (OnTripletChanged != null)
                OnTripletChanged(sender, true);
        }

        private void NoteSelector_CheckBoxUnchecked(object sender, bool e)
        {
            if (OnTripletChanged != null)
                OnTripletChanged(sender, false);
        }

        /// <summary>
        /// The event is raised only if a handler is attached; otherwise the click does nothing.
        /// </summary>
        private void ExitEditView_Click(object sender, RoutedEventArgs e)
        {
            if (OnExitEditViewClick != null)
            {
                OnExitEditViewClick(sender, e);
            }
        }
    }
}
