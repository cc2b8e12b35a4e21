/*
 * Shows one track on a canvas: as a waveform for audio files, or as MIDI content for .mid files.
 * The user can drag the canvas sideways to set the track's accompaniment offset. RenderFile runs
 * when File is set or when the control first gets a size; it computes waveform points off the UI
 * thread, hands them or the MIDI file to mainCanvas, and places the canvas at the stored offset.
 * Offsets convert to canvas X the way mainCanvas and the track view's ruler map times: GridModel's
 * position without the score's own zoom, divided by hori_scaling and multiplied by scale_x.
 * Dragging updates the time tip, and releasing the mouse stores the new offset on MusicScoreFile.
 */
using Melanchall.DryWetMidi.Interaction;
using NLog;
using System;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using Melanchall.DryWetMidi.Core;

namespace dalroren.Player.WaveFormRender
{
    /// <summary>
    /// WaveFormControl.xaml 的交互逻辑
    /// </summary>
    public partial class WaveFormControl : components.TrackViewBaseControl
    {
        private static readonly Logger Logger = LogManager.GetCurrentClassLogger();

        /// <summary>
        /// The last waveform result as Point[channel, column]; null for MIDI files or when
        /// rendering failed.
        /// </summary>
        private Point[,] wave_points;

        private const double default_hori_scaling = 2;
        public static readonly DependencyProperty FileProperty = DependencyProperty.Register(
            nameof(File), typeof(string), typeof(WaveFormControl), new PropertyMetadata(string.Empty, OnValueChanged));

        public static readonly DependencyProperty ThumbnailWidthProperty = DependencyProperty.Register(
            nameof(ThumbnailWidth), typeof(double), typeof(WaveFormControl));

        public static readonly DependencyProperty ThumbnailHeightProperty = DependencyProperty.Register(
            nameof(ThumbnailHeight), typeof(double), typeof(WaveFormControl));

        /// <summary>
        /// Token source of the render in progress; each new render cancels it.
        /// </summary>
        private CancellationTokenSource cts_;
        private double last_render_width = 1;
        /// <summary>
        /// Width reported by mainCanvas.Update, used while dragging to keep part of the canvas on
        /// screen.
        /// </summary>
        private double canvas_width = 0;

        /// <summary>
        /// Dragging is allowed only with a loaded score that is not an AI project.
        /// </summary>
        public bool EnableDrag
        {
            get => MusicScoreFile != null && !MusicScoreFile.IsAIProject;
        }

        public double ThumbnailWidth
        {
            get => (double)GetValue(ThumbnailWidthProperty);
            set => SetValue(ThumbnailWidthProperty, value);
        }

        public double ThumbnailHeight
        {
            get => (double)GetValue(ThumbnailHeightProperty);
            set => SetValue(ThumbnailHeightProperty, value);
        }

        public string File
        {
            get => (string)GetValue(FileProperty);
            // Rendering starts only from this setter and from OnSizeChanged. A value set through
            // SetValue, as bindings do, skips this setter, and OnValueChanged does nothing.
            set
            {
                SetValue(FileProperty, value);
                RenderFile(value);
            }
        }

        public WaveFormControl()
        {
            // Subscribed before the first layout so the first SizeChanged can start a render that
            // was deferred for lack of a size.
            SizeChanged += OnSizeChanged;
            InitializeComponent();

            ThumbnailWidth = 300;

            TrackSelector.ScaleView = default_hori_scaling;
            // Registers this track's selector with the shared SelectorController instance.
            SelectorController.GetInstence().AddSelector(TrackSelector);
        }


        public override void ChangeScale(double x, double y)
        {
            base.ChangeScale(x, y);

            // Scales the width by the ratio of the new horizontal scale to the previous one: 600
            // wide at last_scale_x 1 becomes 1200 at scale_x 2.
            Width = ActualWidth / last_scale_x * scale_x;
            mainCanvas.scale_x = scale_x;
            mainCanvas.scale_y = scale_y;
            Canvas.SetLeft(mainCanvas, Canvas.GetLeft(mainCanvas) / last_scale_x * scale_x);
            TrackSelector.SetScaleX(scale_x);
        }

        public override void SetSourceArea(
            double conent_height,
            double content_width,
            double visual_width,
            double visual_height,
            double hori_offset,
            double vert_offset,
            double _source_scale_x,
            double _source_scale_y)
        {
            base.SetSourceArea(
                conent_height,
                content_width,
                visual_width,
                visual_height,
                hori_offset,
                vert_offset,
                _source_scale_x,
                _source_scale_y
                );

            // Redraws so the new source area is shown.
            InvalidateVisual();
        }

        private void OnSizeChanged(object sender, SizeChangedEventArgs e)
        {
            // With points already computed, only the canvas is laid out again at the new height.
            // Otherwise a File set before the control had a size is rendered now.
            if (wave_points != null)
            {
                canvas_width = mainCanvas.Update(ActualHeight);
            }
            else if (!string.IsNullOrEmpty(File))
            {
                RenderFile(File);
            }
        }

        private async void RenderFile(string file)
        {
            // Returns early without a file, a non-zero size or a GridModel; OnSizeChanged retries
            // once the size is known.
            if (string.IsNullOrEmpty(file) || ActualWidth <= 0 || ActualHeight <= 0 || GridModel == null) return;

            // Cancelling the earlier render makes WaveFormRenderer.Render return null, and that
            // earlier call stops at its token check after the await.
            if (cts_ != null)
                cts_.Cancel();
            cts_ = new CancellationTokenSource();
            var token = cts_.Token;
            MidiFile midi_file = null;
            // .mid is matched case-insensitively and loaded on the UI thread. Clearing
            // wave_points sends both OnSizeChanged and the branch below down the MIDI path.
            if (file.ToLower().EndsWith(".mid"))
            {
                midi_file = MidiPlayer.CreateMidiFile(file);
                wave_points = null;
            }
            else
            {
                // The height is divided by scale_y so the points are in unscaled units; the await
                // resumes on the UI thread before mainCanvas is touched.
                var points = await Task.Factory.StartNew(() => RenderThreadFunc(file, ActualHeight / scale_y, token));
                if (token.IsCancellationRequested) return;
                wave_points = points;
            }

            // Both null means the MIDI load gave nothing, or the waveform render failed and was
            // logged.
            if ((midi_file == null) && (wave_points == null)) return;

            last_render_width = ActualWidth;
            if (mainCanvas != null)
            {
                if (wave_points != null && wave_points.Length > 0)
                {
                    int channels = wave_points.GetLength(0);
                    int columns = wave_points.GetLength(1);

                    PointCollection[] lines = new PointCollection[channels];
                    {
                        for (int channel = 0; channel < channels; ++channel)
                        {
                            // Copies each channel row, tops then mirrored bottoms, into one
                            // PointCollection, so mainCanvas gets one closed outline per channel.
                            lines[channel] = new PointCollection(Enumerable.Range(0, columns).Select((column) =>
                                new Point(wave_points[channel, column].X, wave_points[channel, column].Y)).ToArray());
                        }
                    }

                    mainCanvas.Lines = lines;
                    mainCanvas.midi_file_ = null;
                }
                else
                {
                    mainCanvas.Lines = null;
                    mainCanvas.midi_file_ = midi_file;
                }

                mainCanvas.hori_scaling = hori_scaling;
                mainCanvas.GridModel = GridModel;
                canvas_width = mainCanvas.Update(ActualHeight);
                // The offset's magnitude is converted and its sign restored afterwards. For
                // example, -2 s mapping to 200 unzoomed becomes -200, which is -100 on the canvas
                // with hori_scaling 2 and scale_x 1.
                var offset = MusicScoreFile.GetAccompanimentOffset(TrackID);
                double offset_x = GridModel.GetXPos((MetricTimeSpan)TimeSpan.FromTicks(Math.Abs(offset.Ticks)));
                if (offset < TimeSpan.Zero) offset_x = -offset_x;
                Canvas.SetLeft(mainCanvas, offset_x / GridModel.scale_x_ / hori_scaling * scale_x);
            }
        }

        private Point[,] RenderThreadFunc(string file, double height, CancellationToken cancellation)
        {
            // Any error reading or decoding the file is logged and yields null, which RenderFile
            // treats as nothing to show.
            try
            {
                return WaveFormRenderer.Render(file, height, cancellation);
            }
            catch (Exception e) { Logger.Error(e); }

            return null;
        }

        private static void OnValueChanged(DependencyObject dpobj, DependencyPropertyChangedEventArgs e)
        {
        }

        protected override void OnModelChanged()
        {
            // Puts the canvas back at the stored offset after the model changes, the same way
            // RenderFile does.
            var offset = MusicScoreFile.GetAccompanimentOffset(TrackID);
            double offset_x = GridModel.GetXPos((MetricTimeSpan)TimeSpan.FromTicks(Math.Abs(offset.Ticks)));
            if (offset < TimeSpan.Zero) offset_x = -offset_x;
            Canvas.SetLeft(mainCanvas, offset_x / GridModel.scale_x_ / hori_scaling * scale_x);
        }

        private Point start_pt;
        private bool is_draging;

        private void mainCanvas_MouseDown(object sender, MouseButtonEventArgs e)
        {
            if (!EnableDrag) return;
            if (sender != mainCanvas) return;
            if (e.LeftButton != MouseButtonState.Pressed) return;
            (sender as Control)?.CaptureMouse();
            start_pt = e.GetPosition(this);
            e.Handled = true;
            is_draging = true;

            ShowTimeTips();
        }

        private void mainCanvas_MouseMove(object sender, MouseEventArgs e)
        {
            if (is_draging)
            {
                mainCanvas.CaptureMouse();
                var pt = e.GetPosition(this);
                double left = Canvas.GetLeft(mainCanvas);
                double top = Canvas.GetTop(mainCanvas);
                // Canvas.GetLeft and GetTop return NaN until they are set, so NaN counts as 0.
                if (double.IsNaN(left)) left = 0;
                if (double.IsNaN(top)) top = 0;
                left += pt.X - start_pt.X;
                // Keeps the canvas's right edge more than 1 unit inside the left edge: with
                // canvas_width 500, a left of -600 is clamped to -499. No limit is applied on the
                // right.
                if ((left + canvas_width) <= 1.0)
                {
                    left = 1.0 - canvas_width;
                }
                Canvas.SetLeft(mainCanvas, left);
                Canvas.SetTop(mainCanvas, top);
                // Moving the start point on each event makes every change incremental.
                start_pt = pt;

                ShowTimeTips();
            }
        }

        private void mainCanvas_MouseUp(object sender, MouseButtonEventArgs e)
        {
            start_pt = new Point();

            if (is_draging)
            {
                is_draging = false;

                mainCanvas.ReleaseMouseCapture();
                double left = Canvas.GetLeft(mainCanvas);
                if (double.IsNaN(left)) left = 0;
                // The inverse of the placement in RenderFile: a left of -100 with hori_scaling 2 and
                // scale_x 1 looks up 200 unzoomed, and the time found is negated because left is
                // negative.
                TimeSpan span = GridModel.GetLocateTimeWithoutScale(Math.Abs(left * hori_scaling / scale_x));
                if (left < 0) span = TimeSpan.Zero - span;
                MusicScoreFile?.SetAccompanimentOffset(TrackID, span);

                tips.Visibility = Visibility.Hidden;
            }
        }

        private void ShowTimeTips()
        {
            tips.Visibility = Visibility.Visible;

            // Centres the tip vertically and puts it 6 units right of the canvas's left edge, or
            // at 6 when the canvas sits to the left of zero.
            double top = (ActualHeight - tips.ActualHeight) / 2;
            double left = Canvas.GetLeft(mainCanvas);
            if (double.IsNaN(left)) left = 0;
            double tips_left = left + 6;
            TimeSpan span = GridModel.GetLocateTimeWithoutScale(Math.Abs(left * hori_scaling / scale_x));
            // mm is the minutes component, so hours are not shown. The custom format drops the
            // sign of a negative span, which is why a '-' is added below.
            string tips_text = span.ToString(@"mm\:ss\.fff");
            if (left < 0)
            {
                span = TimeSpan.Zero - span;
                tips_left = 6;
                tips_text = "-" + span.ToString(@"mm\:ss\.fff");
            }

            Canvas.SetLeft(tips, tips_left);
            Canvas.SetTop(tips, top);
            tips.Text = tips_text;
        }
    }
}
