/*
 * Draws and edits the ruler strip above a music grid: a tempo row, a time-signature row, and a
 * bar/beat ruler with elapsed-time labels, plus loop begin and end flags. A TempoMapManager holds
 * a working copy of the tempo map. SetTempoInfo loads that copy, and FreshTempo rebuilds one
 * draggable MusicInfoEditer for each tempo and time-signature change. Each edit (drag, dialog or
 * delete) changes the manager, rebuilds the editors and pushes the map back to the MusicScoreFile
 * while change_self is set. Pixel positions and MIDI ticks convert both ways through MinEditWidth,
 * scale_x_, hori_scaling and ticks per 128th note. Loop flags are created lazily and kept in step
 * with PlaybackControl's loop times and the shared SelectorController cursor.
 */
using dalroren.components;
using dalroren.glob;
using dalroren.model;
using dalroren.Player;
using Melanchall.DryWetMidi.Core;
using Melanchall.DryWetMidi.Interaction;
using System;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Media;
using static dalroren.BeatItem;

namespace dalroren.components
{
    /// <summary>
    /// Interaction logic for MusicGridTittle.xaml
    /// </summary>
    public partial class MusicGridTittle : System.Windows.Controls.UserControl
    {
        /// <summary>
        /// Raised with true when a loop begin should be set at the cursor from the context menu.
        /// Raised with false when it is removed, either from the begin flag's delete item or when
        /// PlaybackControl clears its loop begin.
        /// </summary>
        public event EventHandler<bool> OnLoopBeginSet;
        /// <summary>
        /// Raised like OnLoopBeginSet, but for the loop end.
        /// </summary>
        public event EventHandler<bool> OnLoopEndSet;
        /// <summary>
        /// Ticks per 128th note, that is TicksPerQuarterNote / 32; SetTempoInfo recomputes it from
        /// the map and raises it to 1 when the division is below 32. Pixels become ticks as round(x
        /// * hori_scaling / (scale_x_ * MinEditWidth) * times_of_128).
        /// </summary>
        int times_of_128 = 3;
        /// <summary>
        /// Time-signature editors currently on the canvas, keyed by the tick of their change;
        /// FreshTempo rebuilds them from scratch.
        /// </summary>
        SortedList<long, MusicInfoEditer> rhtthm_controls = new SortedList<long, MusicInfoEditer>();
        /// <summary>
        /// Tempo editors, keyed and rebuilt the same way as rhtthm_controls.
        /// </summary>
        SortedList<long, MusicInfoEditer> speed_controls = new SortedList<long, MusicInfoEditer>();
        /// <summary>
        /// Pixels per 128th note at scale_x_ 1 and hori_scaling 1. Example with 480 ticks per
        /// quarter: a quarter is 32 128ths, so it is 96 px wide.
        /// </summary>
        private const double MinEditWidth = 3;
        /// <summary>
        /// Zoom factor that multiplies pixel positions; ChangeScale sets it.
        /// </summary>
        private double scale_x_ = 1;
        private double scale_y_ = 1;
        public int Denominator = 4;
        /// <summary>
        /// Bottom edge of the tempo row. The time-signature row runs from here to time_signature_y,
        /// with the bar ruler below that, and PopEdit picks its dialog from these bands.
        /// </summary>
        double tempo_y = 14;
        double time_signature_y = 28;
        /// <summary>
        /// Horizontal divisor applied on top of scale_x_: pixel positions are divided by it and
        /// pointer positions multiplied by it. Setting it only forwards the value to SelectorTitle;
        /// the editors and the ruler keep their positions until they are rebuilt or redrawn.
        /// </summary>
        public double ScaleView
        {
            get { return hori_scaling; }
            set { hori_scaling = value; SelectorTitle.ScaleView = hori_scaling; }
        }
        private double hori_scaling = 1;
        /// <summary>
        /// Working copy of the tempo map; all edits are made here first and then copied to
        /// music_source_file.
        /// </summary>
        TempoMapManager tempo_map_manager;
        /// <summary>
        /// Editor being dragged between Mie_MouseDown and Mie_MouseUp; it is null when no drag is
        /// in progress.
        /// </summary>
        MusicInfoEditer m_select_info = null;
        /// <summary>
        /// Pointer position on TittleCanvas at drag start, while select_orign_left holds the
        /// editor's Canvas.Left at that moment. The drag moves the editor by the pointer's offset
        /// from p.
        /// </summary>
        Point p;
        double select_orign_left = 0;
        MusicScoreFile music_source_file;
        /// <summary>
        /// True only while this control pushes its own tempo map to music_source_file. This makes
        /// SetTempoInfo ignore a tempo map handed back during that call instead of replacing the
        /// working copy and rebuilding the editors.
        /// </summary>
        bool change_self = false;
        LoopFlag loop_begin_;
        LoopFlag loop_end_;
        /// <summary>
        /// Horizontal window, twice the visible width, in which OnRender draws grid lines and
        /// labels; SetRenderRect maintains it.
        /// </summary>
        Rect renderRect;
        MusicGridModel model;


        /// <summary>
        /// Registers SelectorTitle with the shared SelectorController and listens for loop changes
        /// from PlaybackControl. The working manager holds no score map until SetTempoInfo replaces
        /// it.
        /// </summary>
        public MusicGridTittle()
        {
            InitializeComponent();
            tempo_map_manager = new TempoMapManager();
            SelectorTitle.ScaleView = hori_scaling;
            SelectorController.GetInstence().AddSelector(SelectorTitle);
            PlaybackControl.Get().OnLoopFlagChanged += MusicGridTittle_OnLoopFlagChanged;
        }

        enum pop_type
        {
            tempo,
            timeSignature,
            volume,
            session
        }

        Point menu_location_;

        /// <summary>
        /// Also adopts the model's score file, which the edit methods write the tempo map back to.
        /// It does not load the tempo map; SetTempoInfo does that.
        /// </summary>
        public void SetModel(MusicGridModel m)
        {
            model = m;
            music_source_file = m.music_source_file;
        }

        /// <summary>
        /// Forwards the denominator to both loop flags if they exist; flags created later receive
        /// it in CreateLoopFlagIfNeed. The ruler in OnRender uses each time-signature change's own
        /// denominator instead.
        /// </summary>
        public void SetDenominator(int denominator)
        {
            Denominator = denominator;
            if (loop_begin_ != null)
            {
                loop_begin_.SetDenominator(Denominator);
            }
            if (loop_end_ != null)
            {
                loop_end_.SetDenominator(Denominator);
            }
        }

        /// <summary>
        /// When true the tempo and time-signature rows are read-only. Presses and double-clicks on
        /// editors are ignored, and the editor and context menu items are disabled.
        /// </summary>
        bool ai_mode = false;

        /// <summary>
        /// Starts a drag of a tempo or time-signature editor. FreshTempo places every editor at its
        /// pixel + 1, so an editor at Canvas.Left &lt;= 1 is a change at tick 0; such editors are
        /// not picked up and the event is left unhandled.
        /// </summary>
        private void Mie_MouseDown(object sender, System.Windows.Input.MouseButtonEventArgs e)
        {
            if (ai_mode == true)
            {
                return;
            }
            System.Windows.Point mouseDownPos = e.GetPosition(TittleCanvas);
            if (sender.GetType() == typeof(MusicInfoEditer))
            {
                m_select_info = sender as MusicInfoEditer;
                this.p.X = mouseDownPos.X;
                this.p.Y = mouseDownPos.Y;
                select_orign_left = System.Windows.Controls.Canvas.GetLeft(m_select_info);
                if (select_orign_left <= 1)
                {
                    m_select_info = null;
                    return;
                }
                // Capturing the mouse keeps MouseMove and MouseLeftButtonUp coming to this editor
                // even when the pointer leaves it.
                m_select_info.CaptureMouse();
            }
            e.Handled = true;
        }
        /// <summary>
        /// Only moves the editor on screen; Mie_MouseUp changes the tempo map on release.
        /// </summary>
        public void Mie_MouseMove(object sender, System.Windows.Input.MouseEventArgs e)
        {
            System.Windows.Point mouseDownPos = e.GetPosition(TittleCanvas);
            if (e.LeftButton == System.Windows.Input.MouseButtonState.Pressed)
            {
                if (null == m_select_info)
                {
                    return;
                }
                System.Windows.Controls.Canvas.SetLeft(m_select_info, select_orign_left + mouseDownPos.X - p.X);
            }
            e.Handled = true;
        }

        /// <summary>
        /// Snaps an editor's pixel position to the grid and moves its change there in the working
        /// map. x becomes ticks, then bars/beats: tempos land on the start of that beat and time
        /// signatures on the start of that bar, and the remaining ticks are dropped. Example at 480
        /// ticks per quarter and scales 1: x = 200 gives round(200 / 3 * 15) = 1000 ticks, which in
        /// 4/4 is bar 0, beat 2 plus 40 ticks, so a tempo moves to bar 0, beat 2. With fresh false
        /// the caller must rebuild and push the map itself.
        /// </summary>
        private void AutoMoveEditer(double x, MusicInfoEditer editer, bool fresh)
        {
            if (tempo_map_manager == null || music_source_file == null || editer == null)
            {
                return;
            }
            long time_of_128 = (long)Math.Round((x * hori_scaling / (scale_x_ * MinEditWidth) * times_of_128));
            BarBeatTicksTimeSpan time = TimeConverter.ConvertTo<BarBeatTicksTimeSpan>(time_of_128, tempo_map_manager.TempoMap);
            if (editer.musicInfoType == MusicInfoType.tempo)
            {
                BarBeatTicksTimeSpan old_tempo_time = new BarBeatTicksTimeSpan(time.Bars, time.Beats);
                // The BPM is read back from the editor's label, which FreshTempo formats with two
                // decimals, so the moved tempo keeps the rounded value.
                double tempo_speed = double.Parse(editer.TextBlock.Text);
                // Removes the change at the editor's old tick (range start to start + 1) before
                // writing it at the snapped position.
                tempo_map_manager.ClearTempo(editer.start, editer.start + 1);
                tempo_map_manager.SetTempo(old_tempo_time, Tempo.FromBeatsPerMinute(tempo_speed));
            }
            else if (editer.musicInfoType == MusicInfoType.time_signature)
            {
                // The signature is read at the old position before it is cleared, because
                // afterwards the map would return the preceding signature there.
                MetricTimeSpan metric_time = TimeConverter.ConvertTo<MetricTimeSpan>(editer.start, tempo_map_manager.TempoMap);
                var old_time_signature = tempo_map_manager.TempoMap.GetTimeSignatureAtTime(metric_time);
                BarBeatTicksTimeSpan old_signature_time = new BarBeatTicksTimeSpan(time.Bars, 0);
                tempo_map_manager.ClearTimeSignature(editer.start, editer.start + 1);
                tempo_map_manager.SetTimeSignature(old_signature_time, new Melanchall.DryWetMidi.Interaction.TimeSignature(old_time_signature.Numerator, old_time_signature.Denominator));
            }
            if (fresh == true)
            {
                // Rebuilds all editors, so the dragged one is replaced by one at its snapped
                // position.
                FreshTempo();
                change_self = true;
                music_source_file.SetTempoMap(tempo_map_manager.TempoMap);
                change_self = false;
            }
        }

        /// <summary>
        /// Ends a drag: applies the final offset and clamps the editor to x &gt;= 0. It then
        /// commits the move through AutoMoveEditer, which rebuilds the editors and pushes the map.
        /// Returns without handling the event when no drag is active.
        /// </summary>
        public void Mie_MouseUp(object sender, System.Windows.Input.MouseButtonEventArgs e)
        {
            System.Windows.Point mouseDownPos = e.GetPosition(TittleCanvas);

            if (m_select_info == null || tempo_map_manager == null)
            {
                return;
            }
            {
                // 横向拖动
                System.Windows.Controls.Canvas.SetLeft(m_select_info, select_orign_left + mouseDownPos.X - p.X);
                if (System.Windows.Controls.Canvas.GetLeft(m_select_info) < 0)
                {
                    System.Windows.Controls.Canvas.SetLeft(m_select_info, 0);
                }
                // 原位置
                double x = System.Windows.Controls.Canvas.GetLeft(m_select_info);
                // 计算小节位置
                AutoMoveEditer(x, m_select_info, true);
            }
            // Clearing the selection stops later MouseMove events from moving this editor, which
            // FreshTempo has already taken off the canvas.
            m_select_info = null;
            (sender as MusicInfoEditer)?.ReleaseMouseCapture();
            e.Handled = true;
        }

        /// <summary>
        /// Inserts or replaces a time signature at the start of a bar while keeping every later
        /// change on its bar number. The bar of each existing change is read before clearing,
        /// because bar numbers depend on the signatures being removed. The first change is then
        /// re-added at time 0, and the new one goes before the first later change at or after its
        /// bar. Each remaining change is re-added at its old bar unless it sits on the new bar; if
        /// no later change follows, the new one is appended.
        /// </summary>
        private void AddTimeSignature(long bar, int numerator, int denominator)
        {
            var kv = tempo_map_manager.TempoMap.GetTimeSignatureChanges().ToKeyValueList();
            bool find = false;
            var new_time = new BarBeatTicksTimeSpan(bar, 0);
            var bar_list = new List<long>();
            for (int i = 0; i < kv.Count; i++)
            {
                var it = kv[i];
                var time = TimeConverter.ConvertTo<BarBeatTicksTimeSpan>(it.Key, tempo_map_manager.TempoMap);
                bar_list.Add(time.Bars);
            }
            // From here on, bar_list rather than the map records where the old changes were.
            tempo_map_manager.ClearTimeSignature(0);
            // Example with 4/4 at bar 0 and 3/4 at bar 8. Adding 6/8 at bar 4 gives 4/4@0, 6/8@4,
            // 3/4@8. Adding it at bar 8 gives 4/4@0, 6/8@8. Adding it at bar 12 gives 4/4@0,
            // 3/4@8, 6/8@12.
            for (int i = 0; i < kv.Count; i++)
            {
                var it = kv[i];
                if (i == 0)
                {
                    tempo_map_manager.SetTimeSignature(0, new Melanchall.DryWetMidi.Interaction.TimeSignature(it.Value.Numerator, it.Value.Denominator));
                    continue;
                }
                // 在小节边界上
                if (find == false)
                {
                    // 超出插入范围,插入时间节拍
                    if (bar <= bar_list[i])
                    {
                        tempo_map_manager.SetTimeSignature(new_time, new Melanchall.DryWetMidi.Interaction.TimeSignature(numerator, denominator));
                        find = true;
                    }
                }
                // 非重复设置和超出节拍范围才重新设置
                if (bar != bar_list[i])
                {
                    var old_time = new BarBeatTicksTimeSpan(bar_list[i], 0);
                    tempo_map_manager.SetTimeSignature(old_time, new Melanchall.DryWetMidi.Interaction.TimeSignature(it.Value.Numerator, it.Value.Denominator));
                }
            }
            // 溢出范围插入
            if (find == false)
            {
                tempo_map_manager.SetTimeSignature(new_time, new Melanchall.DryWetMidi.Interaction.TimeSignature(numerator, denominator));
            }
        }

        /// <summary>
        /// Opens the tempo or time-signature dialog for the time under pos.X, with pos.Y choosing
        /// the dialog. Inside the tempo row (0 to tempo_y) it opens the tempo dialog, and inside
        /// the signature row (tempo_y to time_signature_y) the signature dialog; any other y,
        /// including exactly tempo_y, opens nothing. The dialog is prefilled with the bar, beat and
        /// current value at that time. On OK the chosen change is written, the editors are rebuilt
        /// and the map is pushed to the score file.
        /// </summary>
        private void PopEdit(System.Windows.Point pos, MusicInfoEditer edit)
        {
            long time_of_128 = (long)Math.Round((pos.X * hori_scaling / (scale_x_ * MinEditWidth) * times_of_128));
            BarBeatTicksTimeSpan time = TimeConverter.ConvertTo<BarBeatTicksTimeSpan>(time_of_128, tempo_map_manager.TempoMap);
            if (pos.Y > 0 && pos.Y < tempo_y)
            {
                Tempo the_tempo = tempo_map_manager.TempoMap.GetTempoAtTime(time);
                var beat_info = new new_speed_info();
                // 切换弹出框指定owner始终居中显示
                beat_info.WindowStartupLocation = System.Windows.WindowStartupLocation.CenterOwner;
                beat_info.Owner = System.Windows.Application.Current.MainWindow;
                // Rounded to two decimals to match the labels FreshTempo shows.
                double tempo_speed = Math.Round(the_tempo.BeatsPerMinute(), 2);
                beat_info.InitData(time.Bars, time.Beats, tempo_speed);
                if (beat_info.ShowDialog() == true)
                {
                    long bar = (long)beat_info.bar_edit.Value;
                    long beat = (long)beat_info.beat_edit.Value;
                    double speed = beat_info.speed_edit.Value;
                    var new_time = new BarBeatTicksTimeSpan(bar, beat);
                    // Written at the start of the chosen beat, with a tick part of zero.
                    tempo_map_manager.SetTempo(new_time, Tempo.FromBeatsPerMinute(speed));
                    FreshTempo();
                    change_self = true;
                    music_source_file.SetTempoMap(tempo_map_manager.TempoMap);
                    change_self = false;
                    // 统计音乐拍速设置
                    Dictionary<string, string> update = new Dictionary<string, string>();
                    update.Add("svar2", speed.ToString());
                    // Reports the chosen BPM to the statistics service under BPMSetting.
                    Statistics.StatisticsService.GetInstance().Post(Statistics.StatisticsID.BPMSetting, "点击", "选择BPM", "", update);
                }
            }
            else if (pos.Y > tempo_y && pos.Y < time_signature_y)
            {
                TimeSignature the_signature = tempo_map_manager.TempoMap.GetTimeSignatureAtTime(time);
                var beat_info = new new_beat_info();
                // 切换弹出框指定owner始终居中显示
                beat_info.WindowStartupLocation = System.Windows.WindowStartupLocation.CenterOwner;
                beat_info.Owner = System.Windows.Application.Current.MainWindow;
                beat_info.InitData(time.Bars, the_signature.Numerator, the_signature.Denominator);
                if (beat_info.ShowDialog() == true)
                {
                    long bar = (long)beat_info.bar_edit.Value;
                    int numerator = (int)beat_info.beat_edit.Value;
                    // The denominator comes from the combo box's selected value, parsed from text.
                    int denominator = int.Parse((string)beat_info.node_combo.SelectedValue);
                    // Goes through AddTimeSignature rather than a plain set, so later signature
                    // changes keep their bar numbers.
                    AddTimeSignature(bar, numerator, denominator);
                    FreshTempo();
                    change_self = true;
                    music_source_file.SetTempoMap(tempo_map_manager.TempoMap);
                    change_self = false;
                    // 统计调性设置
                    Dictionary<string, string> update = new Dictionary<string, string>();
                    update.Add("svar2", "" + numerator + "/" + denominator);
                    // Reports the chosen signature as "n/d", for example "6/8".
                    Statistics.StatisticsService.GetInstance().Post(Statistics.StatisticsID.KeySignatureSetting, "点击", "选择节拍", "", update);
                }
            }
        }

        // 窗口显示完毕调整为实际窗口大小
        private void UserControl_Loaded(object sender, System.Windows.RoutedEventArgs e)
        {
            // With a rect covering the whole control, SetRenderRect builds a window from 0 that is
            // twice the control's width, so the first render covers everything.
            SetRenderRect(new Rect(0, 0, this.ActualWidth, this.ActualHeight));
        }

        /// <summary>
        /// Paints the three row backgrounds and separators, then walks the time-signature changes
        /// left to right one beat at a time. At each bar it draws a full-height thick line, the bar
        /// number and the previous bar's start time; at each other beat it draws a short line in
        /// the lower half of the ruler. Only steps inside renderRect are drawn, but steps left of
        /// it still count bars, so the numbering stays right.
        /// </summary>
        protected override void OnRender(System.Windows.Media.DrawingContext drawingContext)
        {
            if (tempo_map_manager == null)
            {
                return;
            }
            double view_width = (this.ActualWidth);
            double view_height = (this.ActualHeight);
            // 外围
            SolidColorBrush mainTextColor = new SolidColorBrush(Color.FromArgb((byte)154, 0xFF, 0xFF, 0xFF));
            SolidColorBrush borderTextColor = new SolidColorBrush(Color.FromArgb(0xFF, 0x52, 0x52, 0x52));
            Pen borderLig = new Pen(borderTextColor, 1);
            Pen borderLeg = new Pen(borderTextColor, 3);
            // Guidelines offset by half the thin pen's width let WPF snap the 1 px lines to whole
            // device pixels.
            double penOffset = borderLig.Thickness / 2;
            GuidelineSet guidelines = new GuidelineSet();
            guidelines.GuidelinesX.Add(penOffset);
            guidelines.GuidelinesY.Add(penOffset);
            drawingContext.PushGuidelineSet(guidelines);
            // bigger
            Pen borderLug = new Pen(
                    new SolidColorBrush(Color.FromArgb(
                        (byte)128,
                    (byte)151, (byte)151, (byte)151)), 2);
            SolidColorBrush bgColor = new SolidColorBrush(Color.FromArgb(
                        (byte)(0xFF),
                        (byte)(50), (byte)52, (byte)66));

            Rect bgRect = new Rect(0, 0, view_width, view_height);
            drawingContext.DrawRectangle(bgColor, null, bgRect);
            drawingContext.DrawLine(borderLig, new Point(0, tempo_y), new Point((int)(this.ActualWidth), tempo_y));
            drawingContext.DrawLine(borderLig, new Point(0, time_signature_y), new Point((int)(this.ActualWidth), time_signature_y));
            drawingContext.DrawLine(borderLig, new Point(0, (int)this.ActualHeight - 1), new Point((int)(this.ActualWidth), (int)this.ActualHeight - 1));

            var tempoBackground = new SolidColorBrush(
                    Color.FromArgb(0xFF, 0x38, 0x37, 0x4B));
            Rect tempoRect = new Rect(0, 0, view_width, tempo_y);
            drawingContext.DrawRectangle(tempoBackground, null, tempoRect);
            var timeBackground = new SolidColorBrush(
                   Color.FromArgb(0xFF, 0x2A, 0x28, 0x3B));
            Rect timeRect = new Rect(0, tempo_y, view_width, time_signature_y);
            drawingContext.DrawRectangle(timeBackground, null, timeRect);
            var gridBackground = new SolidColorBrush(
                    Color.FromArgb(0xFF, 0x38, 0x37, 0x4B));
            Rect gridRect = new Rect(0, time_signature_y, view_width, view_height);
            drawingContext.DrawRectangle(gridBackground, null, gridRect);

            // 小节
            double view_x = 0;
            // view_x carries on across all signature segments, and bar_index counts bars from 0,
            // including those skipped left of renderRect.
            int bar_index = 0;

            double end_view_x = ActualWidth;
            var kv = tempo_map_manager.TempoMap.GetTimeSignatureChanges().ToKeyValueList();
            // Left edge and number-label width of the last drawn bar; its time label is placed
            // just after the number.
            double last_full_bar = 0;
            double last_full_bar_width = 0;
            int bar_time_size = 12;
            int bit_time_size = 10;
            // Each change covers the span up to the next change, and the last one runs to the
            // control's width.
            for (int k = 0; k < kv.Count; k++)
            {
                if (view_x > renderRect.Right)
                {
                    break;
                }
                var it = kv[k];
                int note_index = 0;
                // The step between ruler lines is this length times MinEditWidth * scale_x_ /
                // hori_scaling, the same scaling MinEditWidth gets per 128th note elsewhere.
                int real_note_width = BeatItem.GetBeatLen(it.Value.Denominator);
                int Numerator = it.Value.Numerator;
                if (k < kv.Count - 1)
                {
                    var next = kv[k + 1];
                    // 圆整计算，计算出均匀位置，这样小节边界点能计算到实际值
                    var total = next.Key - it.Key;
                    var divisition = ((TicksPerQuarterNoteTimeDivision)(tempo_map_manager.TempoMap.TimeDivision)).TicksPerQuarterNote / 32;
                    // The next change's tick is converted to pixels as in FreshTempo and measured
                    // from the current view_x. Example at 480 ticks per quarter and scales 1: a
                    // change 1920 ticks later lies 1920 * 3 / 15 = 384 px further.
                    end_view_x = view_x + total * MinEditWidth * scale_x_ / divisition / hori_scaling;
                }
                else
                {
                    end_view_x = view_width;
                }
                // note_index restarts at 0 for each change, so every signature change begins a new
                // bar.
                for (;view_x < end_view_x; view_x += real_note_width * MinEditWidth * scale_x_ / hori_scaling, note_index++)
                {
                    if (null != renderRect)
                    {
                        if (view_x > renderRect.Right)
                        {
                            break;
                        }
                        bool in_region = true;
                        if (view_x < renderRect.Left || view_x > renderRect.Right)
                        {
                            in_region = false;
                        }
                        if (in_region == true)
                        {
                            // Every Numerator-th step is a bar line; for example 3/4 gives bar
                            // lines on steps 0, 3 and 6.
                            if (note_index % Numerator == 0)
                            {
                                drawingContext.DrawLine(borderLeg, new Point(view_x, 0), new Point(view_x, view_height));
                                // 第n小节
                                FormattedText finfo = new FormattedText(bar_index.ToString(),
                                   new System.Globalization.CultureInfo("en-us"),
                                   FlowDirection.LeftToRight,
                                   new Typeface("微软雅黑"),
                                   bar_time_size, mainTextColor);
                                drawingContext.DrawText(finfo, new Point(view_x + 4, view_height - bar_time_size - 3));
                                // 当前时间
                                TimeSpan spp = model.GetLocateTimeWithoutScale(last_full_bar * hori_scaling / scale_x_);
                                FormattedText finfo1 = new FormattedText(spp.ToString("\\ \\(mm\\:ss\\.fff\\)"),
                                   new System.Globalization.CultureInfo("en-us"),
                                   FlowDirection.LeftToRight,
                                   new Typeface("微软雅黑"),
                                   bit_time_size, mainTextColor);
                                // Drawn only if the previous bar's number, a 2 px gap, the text
                                // and 4 px to spare all fit before this bar line. It is skipped at
                                // the very first bar, which has no previous bar.
                                if (last_full_bar + last_full_bar_width + 6 + finfo1.Width < view_x && view_x > 0)
                                {
                                    drawingContext.DrawText(finfo1, new Point(last_full_bar + last_full_bar_width + 2, view_height - bit_time_size - 3));
                                }
                                bar_index++;
                                last_full_bar = view_x;
                                last_full_bar_width = finfo.Width;
                            }
                            else
                            {
                                drawingContext.DrawLine(borderLug, new Point(view_x, time_signature_y + (view_height - time_signature_y) / 2), new Point(view_x, view_height));
                            }
                        }
                        else
                        {
                            // Bars outside the window are still counted, so the numbers inside it
                            // match their position.
                            if (note_index % Numerator == 0)
                            {
                                bar_index++;
                            }
                        }
                    }
                }
            }
            // 当前时间
            if (last_full_bar > 0)
            {
                // The last drawn bar has no following bar line, so its time is drawn here without
                // the room check; a last bar at x 0 gets none.
                TimeSpan spp = model.GetLocateTimeWithoutScale(last_full_bar * hori_scaling / scale_x_);
                FormattedText finfo1 = new FormattedText(spp.ToString("\\ \\(mm\\:ss\\.fff\\)"),
                   new System.Globalization.CultureInfo("en-us"),
                   FlowDirection.LeftToRight,
                   new Typeface("微软雅黑"),
                   bit_time_size, mainTextColor);
                drawingContext.DrawText(finfo1, new Point(last_full_bar + last_full_bar_width + 2, view_height - bit_time_size - 4));
            }
        }

        /// <summary>
        /// Applies a new zoom: forwards scale X to SelectorTitle and the loop flags, then redraws
        /// the ruler. Tempo and signature editors are not repositioned here; that happens on the
        /// next FreshTempo.
        /// </summary>
        public void ChangeScale(double scaleX, double scaleY)
        {
            scale_x_ = scaleX;
            scale_y_ = scaleY;
            SelectorTitle.SetScaleX(scaleX);
            if (loop_begin_ != null)
            {
                loop_begin_.UpdateScaleX(scale_x_);
            }
            if (loop_end_ != null)
            {
                loop_end_.UpdateScaleX(scale_x_);
            }
            this.InvalidateVisual();
        }

        /// <summary>
        /// Loads a tempo map from outside unless it arrives during this control's own push. It then
        /// recomputes ticks per 128th note and rebuilds the editors. Example: 96 ticks per quarter
        /// gives 3 and 480 gives 15; below 32 the division gives 0, which is raised to 1.
        /// </summary>
        public void SetTempoInfo(TempoMap tm)
        {
            if (change_self == true)
            {
                return;
            }
            tempo_map_manager.ReplaceTempoMap(tm);
            times_of_128 = ((TicksPerQuarterNoteTimeDivision)tempo_map_manager.TempoMap.TimeDivision).TicksPerQuarterNote / 32;
            if (times_of_128 <= 0)
            {
                times_of_128 = 1;
            }
            FreshTempo();
        }

        // 刷新tempobpm
        public void FreshTempo()
        {
            // Removes every editor from the canvas and recreates one per tempo change in the top
            // row and one per time-signature change in the row below. Each is placed at its tick
            // converted to pixels, plus 1. Example at 480 ticks per quarter and scales 1: a change
            // at tick 960 sits at 960 * 3 / 15 + 1 = 193 px.
            foreach (var v in speed_controls)
            {
                TittleCanvas.Children.Remove(v.Value);
            }
            speed_controls.Clear();
            foreach (var v in rhtthm_controls)
            {
                TittleCanvas.Children.Remove(v.Value);
            }
            rhtthm_controls.Clear();
            // Checked only after the old editors are removed, so a missing manager leaves both
            // rows empty.
            if (tempo_map_manager == null)
            {
                return;
            }
            var divisition = ((TicksPerQuarterNoteTimeDivision)(tempo_map_manager.TempoMap.TimeDivision)).TicksPerQuarterNote / 32;
            var kv = tempo_map_manager.TempoMap.GetTempoChanges().ToKeyValueList();
            foreach (var it in kv)
            {
                double temp_x = 0;
                var time_of_128 = it.Key;
                temp_x = time_of_128 * MinEditWidth * scale_x_ / divisition / hori_scaling;
                MusicInfoEditer editer = new MusicInfoEditer();
                editer.musicInfoType = MusicInfoType.tempo;
                var tempo_speed = it.Value.BeatsPerMinute();
                editer.TextBlock.Text = tempo_speed.ToString("#0.00");
                editer.MouseDown += Mie_MouseDown;
                editer.MouseMove += Mie_MouseMove;
                editer.MouseLeftButtonUp += Mie_MouseUp;
                editer.PreviewMouseDoubleClick += Mie_PreviewMouseDoubleClick;
                // In AI mode the editor's edit and delete items are disabled; the handlers below
                // are still attached.
                if (ai_mode == true)
                {
                    editer.editMenu.IsEnabled = false;
                    editer.delMenu.IsEnabled = false;
                }
                editer.delMenu.Click += DelMenu_Click;
                editer.editMenu.Click += EditMenu_Click;
                // start keeps the change's tick, so AutoMoveEditer and DelMenu_Click can clear
                // exactly this change.
                editer.start = it.Key;
                TittleCanvas.Children.Add(editer);
                System.Windows.Controls.Canvas.SetTop(editer, 0);
                System.Windows.Controls.Canvas.SetLeft(editer, temp_x + 1);
                speed_controls.Add(time_of_128, editer);
            }
            // 微调顺序，先调整速度，节拍会跟随速度变化
            var kv2 = tempo_map_manager.TempoMap.GetTimeSignatureChanges().ToKeyValueList();
            foreach (var it in kv2)
            {
                var time_of_128 = it.Key;
                double temp_x = time_of_128 * MinEditWidth * scale_x_ / divisition / hori_scaling;
                MusicInfoEditer editer = new MusicInfoEditer();
                editer.musicInfoType = MusicInfoType.time_signature;
                editer.TextBlock.Text = it.Value.Numerator.ToString() + "/" + it.Value.Denominator.ToString();
                editer.MouseDown += Mie_MouseDown;
                editer.MouseMove += Mie_MouseMove;
                editer.MouseLeftButtonUp += Mie_MouseUp;
                editer.PreviewMouseDoubleClick += Mie_PreviewMouseDoubleClick;
                editer.start = it.Key;
                if (ai_mode == true)
                {
                    editer.editMenu.IsEnabled = false;
                    editer.delMenu.IsEnabled = false;
                }
                editer.delMenu.Click += DelMenu_Click;
                editer.editMenu.Click += EditMenu_Click;
                TittleCanvas.Children.Add(editer);
                // Placed one pixel below the tempo row's bottom edge.
                System.Windows.Controls.Canvas.SetTop(editer, this.tempo_y + 1);
                System.Windows.Controls.Canvas.SetLeft(editer, temp_x + 1);
                rhtthm_controls.Add(time_of_128, editer);
            }
            // Redraws the ruler, whose bar lines depend on the same map.
            this.InvalidateVisual();
        }

        /// <summary>
        /// Opens the dialog for the editor whose context menu was used: the menu item's parent is
        /// the ContextMenu, whose placement target is the editor. The editor's centre is passed, so
        /// PopEdit takes the time from its x and the row from its y.
        /// </summary>
        private void EditMenu_Click(object sender, System.Windows.RoutedEventArgs e)
        {
            MusicInfoEditer editer = System.Windows.Controls.ContextMenuService.GetPlacementTarget(LogicalTreeHelper.GetParent(sender as System.Windows.Controls.MenuItem)) as MusicInfoEditer;
            if (editer == null)
            {
                return;
            }
            Point pos = new Point(System.Windows.Controls.Canvas.GetLeft(editer) + editer.ActualWidth / 2, System.Windows.Controls.Canvas.GetTop(editer) + editer.ActualHeight / 2);
            PopEdit(pos, editer);
        }

        /// <summary>
        /// Deletes the change under the editor's context menu. A tempo or signature at tick 0 is
        /// replaced by the registry default, so the map keeps a value at the start.
        /// </summary>
        private void DelMenu_Click(object sender, System.Windows.RoutedEventArgs e)
        {
            MusicInfoEditer editer = System.Windows.Controls.ContextMenuService.GetPlacementTarget(LogicalTreeHelper.GetParent(sender as System.Windows.Controls.MenuItem)) as MusicInfoEditer;
            if (tempo_map_manager == null || music_source_file == null || editer == null)
            {
                return;
            }
            if (editer.musicInfoType == MusicInfoType.tempo)
            {
                tempo_map_manager.ClearTempo(editer.start, editer.start + 1);
                if (editer.start == 0)
                {
                    tempo_map_manager.SetTempo(0, Tempo.FromBeatsPerMinute(RegistryConfig.Default.DefaultTempo));
                }
            }
            else if (editer.musicInfoType == MusicInfoType.time_signature)
            {
                tempo_map_manager.ClearTimeSignature(editer.start, editer.start + 1);
                if (editer.start == 0)
                {
                    tempo_map_manager.SetTimeSignature(0, new Melanchall.DryWetMidi.Interaction.TimeSignature(RegistryConfig.Default.DefaultNumerator, RegistryConfig.Default.DefaultDenominator));
                }
                // Rebuilds the editors first so rhtthm_controls lists only the remaining signature
                // changes. Each one right of the deleted editor is then re-snapped to a bar start
                // from its pixel position, without pushing.
                FreshTempo();
                // The deleted editor's Canvas.Left is an attached property stored on the editor
                // itself, so it can still be read after FreshTempo took the editor off the canvas.
                double cur = System.Windows.Controls.Canvas.GetLeft(editer);
                foreach (var i in rhtthm_controls)
                {
                    double now = System.Windows.Controls.Canvas.GetLeft(i.Value);
                    if (cur < now)
                    {
                        AutoMoveEditer(now, i.Value, false);
                    }
                }
            }
            // Final rebuild and a single push of the map for both branches.
            FreshTempo();
            change_self = true;
            music_source_file.SetTempoMap(tempo_map_manager.TempoMap);
            change_self = false;
        }

        /// <summary>
        /// Double-clicking an editor opens the dialog for the time and row under the pointer.
        /// </summary>
        private void Mie_PreviewMouseDoubleClick(object sender, System.Windows.Input.MouseButtonEventArgs e)
        {
            if (ai_mode == true)
            {
                return;
            }
            System.Windows.Point pos = e.GetPosition(TittleCanvas);
            PopEdit(pos, sender as MusicInfoEditer);
            e.Handled = true;
        }

        /// <summary>
        /// Adopts a score file, then loads its tempo map and rebuilds the editors through
        /// SetTempoInfo.
        /// </summary>
        public void SetMusicScoreFile(MusicScoreFile msf)
        {
            music_source_file = msf;
            this.SetTempoInfo(msf.TempoMap);
        }

        /// <summary>
        /// Updates the hover previews tempo_edit and time_signature_edit for pointer x, leaving
        /// both untouched if either is null. A preview is hidden when x &lt;= 0, or when x lies
        /// between an existing editor's left minus the preview's width and that editor's right
        /// edge. Otherwise it shows the tempo or signature in effect at x.
        /// </summary>
        public void SetShowInfo(double x, MusicInfoEditer tempo_edit, MusicInfoEditer time_signature_edit)
        {
            if (tempo_edit == null || time_signature_edit == null)
            {
                return;
            }
            bool show_tempo = x > 0;
            bool show_time = x > 0;
            foreach (var v in speed_controls)
            {
                double pos = System.Windows.Controls.Canvas.GetLeft(v.Value);
                if (x >= pos - tempo_edit.ActualWidth && x <= pos + v.Value.ActualWidth)
                {
                    show_tempo = false;
                    break;
                }
            }
            foreach (var v in rhtthm_controls)
            {
                double pos = System.Windows.Controls.Canvas.GetLeft(v.Value);
                if (x >= pos - time_signature_edit.ActualWidth && x <= pos + v.Value.ActualWidth)
                {
                    show_time = false;
                    break;
                }
            }
            if (show_tempo == false && show_time == false)
            {
                tempo_edit.Visibility = System.Windows.Visibility.Hidden;
                time_signature_edit.Visibility = System.Windows.Visibility.Hidden;
                return;
            }
            // Uses the same pixel-to-tick conversion as AutoMoveEditer, then converts to
            // bars/beats for the map lookups.
            BarBeatTicksTimeSpan time = TimeConverter.ConvertTo<BarBeatTicksTimeSpan>((long)Math.Round(x / (scale_x_ * MinEditWidth) * this.hori_scaling * times_of_128), tempo_map_manager.TempoMap);
            if (show_tempo == true)
            {
                double tempo_speed = tempo_map_manager.TempoMap.GetTempoAtTime(time).BeatsPerMinute();
                tempo_edit.TextBlock.Text = tempo_speed.ToString("#0.00");
                tempo_edit.Visibility = System.Windows.Visibility.Visible;
            }
            else
            {
                tempo_edit.Visibility = System.Windows.Visibility.Hidden;
            }
            if (show_time == true)
            {
                var time_signature = tempo_map_manager.TempoMap.GetTimeSignatureAtTime(time);
                time_signature_edit.TextBlock.Text = time_signature.Numerator.ToString() + "/" + time_signature.Denominator.ToString();
                time_signature_edit.Visibility = System.Windows.Visibility.Visible;
            }
            else
            {
                time_signature_edit.Visibility = System.Windows.Visibility.Hidden;
            }
        }

        /// <summary>
        /// Creates a loop flag once, configured with the current denominator, edit width and both
        /// scales, and adds it to the canvas; later calls keep the existing flag. Its delete item
        /// raises OnLoopBeginSet or OnLoopEndSet with false, and its moves update PlaybackControl.
        /// </summary>
        private void CreateLoopFlagIfNeed(bool is_begin)
        {
            if (is_begin == true)
            {
                if (loop_begin_ == null)
                {
                    loop_begin_ = new LoopFlag(true);
                    loop_begin_.SetDenominator(Denominator);
                    loop_begin_.SetMinEditWidth(MinEditWidth);
                    loop_begin_.UpdateScaleX(scale_x_);
                    loop_begin_.UpdateScaleView(hori_scaling);
                    loop_begin_.delMenu.Click += BeginDelMenu_Click;
                    loop_begin_.OnLoopMove += LoopFlag_Move;
                    TittleCanvas.Children.Add(loop_begin_);
                }
            }
            else
            {
                if (loop_end_ == null)
                {
                    loop_end_ = new LoopFlag(false);
                    loop_end_.SetDenominator(Denominator);
                    loop_end_.SetMinEditWidth(MinEditWidth);
                    loop_end_.UpdateScaleX(scale_x_);
                    loop_end_.UpdateScaleView(hori_scaling);
                    loop_end_.delMenu.Click += EndDelMenu_Click;
                    loop_end_.OnLoopMove += LoopFlag_Move;
                    TittleCanvas.Children.Add(loop_end_);
                }
            }
        }

        /// <summary>
        /// Converts a flag's offset back to a time through the model, multiplying by hori_scaling
        /// to undo the division used when flags are placed.
        /// </summary>
        private void LoopFlag_Move(object sender, double offset)
        {
            if ((sender as LoopFlag) == loop_begin_)
            {
                PlaybackControl.Get().LoopBegin = this.model.GetLocateTime(offset * hori_scaling);
            }
            else if ((sender as LoopFlag) == loop_end_)
            {
                PlaybackControl.Get().LoopEnd = this.model.GetLocateTime(offset * hori_scaling);
            }
        }

        /// <summary>
        /// Follows loop changes from PlaybackControl. A null time hides the flag and raises the
        /// matching event with false; otherwise the flag moves to the time's x position, 24 px
        /// above the bottom. Moving does not change its visibility.
        /// </summary>
        private void MusicGridTittle_OnLoopFlagChanged(
    bool is_begin, TimeSpan? value)
        {
            CreateLoopFlagIfNeed(is_begin);
            if (value == null)
            {
                if (is_begin == true)
                {
                    loop_begin_.Visibility = System.Windows.Visibility.Hidden;
                    OnLoopBeginSet?.Invoke(loop_begin_, false);
                }
                else
                {
                    loop_end_.Visibility = System.Windows.Visibility.Hidden;
                    OnLoopEndSet?.Invoke(loop_end_, false);
                }
                return;
            }
            double xpos = model.GetXPos(value) / hori_scaling;
            if (is_begin == true)
            {
                System.Windows.Controls.Canvas.SetTop(loop_begin_, this.ActualHeight - 24);
                System.Windows.Controls.Canvas.SetLeft(loop_begin_, xpos);
            }
            else
            {
                System.Windows.Controls.Canvas.SetTop(loop_end_, this.ActualHeight - 24);
                System.Windows.Controls.Canvas.SetLeft(loop_end_, xpos);
            }
        }

        /// <summary>
        /// Sets or clears the loop begin. On set, the flag is shown at the selector's x and
        /// PlaybackControl's LoopBegin takes the selector's current time. On clear, LoopBegin
        /// becomes null and the flag is hidden.
        /// </summary>
        public void OnLoopBeginChanged(object sender, bool set)
        {
            CreateLoopFlagIfNeed(true);
            if (set == true)
            {
                System.Windows.Controls.Canvas.SetTop(loop_begin_, this.ActualHeight - 24);
                System.Windows.Controls.Canvas.SetLeft(loop_begin_, SelectorTitle.X);
                loop_begin_.Visibility = System.Windows.Visibility.Visible;
                PlaybackControl.Get().LoopBegin = SelectorController.GetInstence().CurrentTimeSpan();
            }
            else
            {
                PlaybackControl.Get().LoopBegin = null;
                loop_begin_.Visibility = System.Windows.Visibility.Hidden;
            }
        }

        /// <summary>
        /// Only raises the event; the flag itself is not hidden here.
        /// </summary>
        private void BeginDelMenu_Click(object sender, System.Windows.RoutedEventArgs e)
        {
            OnLoopBeginSet?.Invoke(sender, false);
        }

        /// <summary>
        /// Works like OnLoopBeginChanged, but for the loop end.
        /// </summary>
        public void OnLoopEndChanged(object sender, bool set)
        {
            CreateLoopFlagIfNeed(false);
            if (set == true)
            {
                System.Windows.Controls.Canvas.SetTop(loop_end_, this.ActualHeight - 24);
                System.Windows.Controls.Canvas.SetLeft(loop_end_, SelectorTitle.X);
                PlaybackControl.Get().LoopEnd = SelectorController.GetInstence().CurrentTimeSpan();
                loop_end_.Visibility = System.Windows.Visibility.Visible;
            }
            else
            {
                PlaybackControl.Get().LoopEnd = null;
                loop_end_.Visibility = System.Windows.Visibility.Hidden;
            }
        }

        private void EndDelMenu_Click(object sender, System.Windows.RoutedEventArgs e)
        {
            OnLoopEndSet?.Invoke(sender, false);
        }

        /// <summary>
        /// Keeps renderRect twice as wide as the visible rect and moves it only when the visible
        /// rect comes within half its width of an edge, so small scrolls need no redraw. Example:
        /// visible width 500 at left 1000 gives a window of 750..1750. Scrolling to left 900 (below
        /// 1000) moves it to 400..1400. A visible right edge past 1500 moves the window's right to
        /// the visible right plus 500, capped at the control width.
        /// </summary>
        public void SetRenderRect(Rect rect)
        {
            // 滚动两倍距离
            if (renderRect.Width != rect.Width * 2)
            {
                // On the first call or after a width change, the window is rebuilt starting half a
                // visible width left of the view, clamped at 0.
                double l = rect.Left - rect.Width / 2;
                if (l < 0)
                {
                    l = 0;
                }
                // The height is the control's current height, not rect's.
                renderRect = new Rect(l, 0, rect.Width * 2, this.ActualHeight);
                this.InvalidateVisual();
            }
            else if (rect.Left < renderRect.Left + rect.Width / 2)
            {
                double will_set = rect.Left - rect.Width;
                if (will_set < 0)
                {
                    will_set = 0;
                }
                double offset = will_set - renderRect.Left;
                if (offset != 0)
                {
                    renderRect.Offset(offset, 0);
                    this.InvalidateVisual();
                }
            }
            else if (rect.Right > renderRect.Right - rect.Width / 2)
            {
                double will_set = rect.Right + rect.Width;
                if (will_set > this.ActualWidth)
                {
                    will_set = this.ActualWidth;
                }
                double offset = will_set - renderRect.Right;
                if (offset != 0)
                {
                    renderRect.Offset(offset, 0);
                    this.InvalidateVisual();
                }
            }
        }

        /// <summary>
        /// Inserts one bar slice at the tick under the context menu's position, converted as in
        /// AutoMoveEditer.
        /// </summary>
        private void addSession_Click(object sender, System.Windows.RoutedEventArgs e)
        {
            Point contentClickPosition = menu_location_;
            long time_of_128 = (long)Math.Round((contentClickPosition.X * hori_scaling / (scale_x_ * MinEditWidth) * times_of_128));
            model.music_source_file.InsertBarSlice(time_of_128, 1);
        }

        /// <summary>
        /// Deletes one bar slice at the tick under the context menu's position.
        /// </summary>
        private void removeSession_Click(object sender, System.Windows.RoutedEventArgs e)
        {
            Point contentClickPosition = menu_location_;
            long time_of_128 = (long)Math.Round((contentClickPosition.X * hori_scaling / (scale_x_ * MinEditWidth) * times_of_128));
            model.music_source_file.DeleteBarSlice(time_of_128, 1);
        }

        /// <summary>
        /// y = 1 puts the point in the tempo row, so PopEdit opens the tempo dialog.
        /// </summary>
        private void addTempo_Click(object sender, System.Windows.RoutedEventArgs e)
        {
            Point contentClickPosition = menu_location_;
            this.PopEdit(new Point(contentClickPosition.X, 1), null);
        }

        /// <summary>
        /// y = tempo_y + 1 falls in the time-signature row.
        /// </summary>
        private void addTimeSignature_Click(object sender, System.Windows.RoutedEventArgs e)
        {
            Point contentClickPosition = menu_location_;
            this.PopEdit(new Point(contentClickPosition.X, this.tempo_y + 1), null);
        }

        /// <summary>
        /// Remembers where the context menu was opened; the menu item handlers use it as the click
        /// position.
        /// </summary>
        private void OnContextMenuOpening(object sender, System.Windows.Controls.ContextMenuEventArgs e)
        {
            menu_location_.X = e.CursorLeft;
            menu_location_.Y = e.CursorTop;
        }

        /// <summary>
        /// Only clicks raised with this control as sender move the selector, and the x is clamped
        /// to 0 or more.
        /// </summary>
        private void UserControl_MouseLeftButtonDown(object sender, System.Windows.Input.MouseButtonEventArgs e)
        {
            if (sender != this)
            {
                return;
            }
            var src = (FrameworkElement)sender;
            Point mouseDownPos = e.GetPosition(TittleCanvas);
            SelectorController.GetInstence().
                SetPos(SelectorTitle, mouseDownPos.X >= 0 ? mouseDownPos.X : 0);
        }

        /// <summary>
        /// Moves the selector to the menu position before raising OnLoopBeginSet(true);
        /// OnLoopBeginChanged reads the selector's x and time when it places the flag.
        /// </summary>
        private void setStart_Click(object sender, System.Windows.RoutedEventArgs e)
        {
            Point contentClickPosition = menu_location_;
            SelectorController.GetInstence().SetPos(SelectorTitle, contentClickPosition.X >= 0 ? contentClickPosition.X : 0);
            this.OnLoopBeginSet?.Invoke(sender, true);
        }

        /// <summary>
        /// Does the same for the loop end.
        /// </summary>
        private void setEnd_Click(object sender, System.Windows.RoutedEventArgs e)
        {
            Point contentClickPosition = menu_location_;
            SelectorController.GetInstence().SetPos(SelectorTitle, contentClickPosition.X >= 0 ? contentClickPosition.X : 0);
            this.OnLoopEndSet?.Invoke(sender, true);
        }

        /// <summary>
        /// Enables or disables the four context menu items and rebuilds the editors, so their menu
        /// items follow the mode.
        /// </summary>
        public void SetAiMode(bool value)
        {
            ai_mode = value;
            if (ai_mode == true)
            {
                addTempo.IsEnabled = false;
                addTimeSignature.IsEnabled = false;
                addSession.IsEnabled = false;
                removeSession.IsEnabled = false;
            }
            else
            {
                addTempo.IsEnabled = true;
                addTimeSignature.IsEnabled = true;
                addSession.IsEnabled = true;
                removeSession.IsEnabled = true;
            }
            FreshTempo();
        }
    }
}
