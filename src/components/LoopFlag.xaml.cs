/*
 * A draggable loop marker on a Canvas. A left-button press captures the mouse and turns the flag
 * white, each move during the drag snaps Canvas.Left to the nearest multiple of edit_width_, and
 * release frees the capture, turns the flag gray and raises OnLoopMove with the snapped position.
 * edit_width_ is recomputed whenever the denominator, minimum width, horizontal scale or view
 * scale changes through the public setters, so the snap grid follows zoom. The two scale updaters
 * also rescale the current Canvas.Left, so the flag keeps its place in the content when the zoom
 * changes.
 */
using System;
using System.CodeDom.Compiler;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;

namespace dalroren.components
{
    public partial class LoopFlag : UserControl
    {
        /// <summary>
        /// Shared brushes: gray is the idle color and the default FlagColor, and white marks hover
        /// or drag.
        /// </summary>
        private static readonly SolidColorBrush Gray = new SolidColorBrush(Colors.Gray);
        private static readonly SolidColorBrush White = new SolidColorBrush(Colors.White);

        /// <summary>
        /// A dependency property so the XAML can bind to it; the DataContext set in the constructor
        /// makes that binding resolve against this control.
        /// </summary>
        public static readonly DependencyProperty FlagColorProperty = DependencyProperty.Register("FlagColor", typeof(Brush), typeof(LoopFlag),
            new PropertyMetadata(Gray, new PropertyChangedCallback(OnValueChanged)));
        /// <summary>
        /// Raised on release with the snapped left in canvas coordinates; if the flag never moved,
        /// the value carries the initial nearest_ of 0.
        /// </summary>
        public event EventHandler<double> OnLoopMove;

        public LoopFlag(bool is_flag_begin)
        {
            // Set before InitializeComponent so the FlagBegin and FlagEnd getters already return
            // the right visibility when the XAML is built.
            IsFlagBegin = is_flag_begin;

            this.DataContext = this;
            InitializeComponent();

            this.MouseLeftButtonDown += OnMouseDown;
            this.MouseMove += OnMouseMove;
            this.MouseLeftButtonUp += OnMouseUp;
            this.MouseLeave += OnMouseLeave;
        }

        public void SetDenominator(int denominator)
        {
            denominator_ = denominator;
            UpdateEditWidth();
        }
        public void SetMinEditWidth(double width)
        {
            min_width_ = width;
            UpdateEditWidth();
        }

        /// <summary>
        /// The view scale divides the snap width, so the left is rescaled by old/new: a left of 100
        /// at view scale 1 becomes 100 / 2 * 1 = 50 at view scale 2.
        /// </summary>
        public void UpdateScaleView(double scale)
        {
            var old_left = Canvas.GetLeft(this) / scale * scale_view_;
            scale_view_ = scale;
            UpdateEditWidth();
            Canvas.SetLeft(this, old_left);
        }
        /// <summary>
        /// The horizontal scale multiplies the snap width, so the left is rescaled by new/old: a
        /// left of 100 at scale_x 1 becomes 200 at scale_x 2.
        /// </summary>
        public void UpdateScaleX(double scale_x)
        {
            var old_left = Canvas.GetLeft(this) / scale_x_ * scale_x;
            scale_x_ = scale_x;
            UpdateEditWidth();
            Canvas.SetLeft(this, old_left);
        }

        /// <summary>
        /// Snap spacing in canvas pixels is beat length times min width times scale_x_, divided by
        /// the view scale; doubling scale_x_ doubles the spacing.
        /// </summary>
        private void UpdateEditWidth()
        {
            edit_width_ = BeatItem.GetBeatLen(denominator_) * min_width_ * scale_x_ / scale_view_;
        }

        private enum FlagStyle
        {
            FlagBegin,
            FlagEnd
        }

        /// <summary>
        /// The setter is private and only the constructor assigns it here, so the begin or end
        /// style stays fixed after construction.
        /// </summary>
        private bool IsFlagBegin { get; set; } = true;
        public Visibility FlagBegin { get { return IsFlagBegin ? Visibility.Visible : Visibility.Collapsed; } }
        public Visibility FlagEnd { get { return IsFlagBegin ? Visibility.Collapsed : Visibility.Visible; } }

        public Brush FlagColor
        {
            get => (Brush)GetValue(FlagColorProperty);
            set => SetValue(FlagColorProperty, value);
        }

        /// <summary>
        /// is_moving_ stays true from a press on the flag until its release; nearest_ keeps the
        /// last snapped left for OnLoopMove.
        /// </summary>
        private bool is_moving_ = false;
        private double nearest_ = 0;

        private double min_width_ = 3;
        private int denominator_ = 4;
        private double scale_x_ = 1;
        private double scale_view_ = 1;
        private double edit_width_ = 64;

        private void OnMouseDown(object sender, MouseButtonEventArgs e)
        {

            // Capturing the mouse keeps move and up events coming to this flag when the pointer
            // leaves its bounds during a drag.
            if (e.Source.GetType() == typeof(LoopFlag))
            {
                LoopFlag flag = (LoopFlag)e.Source;
                if (flag != null)
                {
                    is_moving_ = true;

                    FlagColor = White;
                    flag.CaptureMouse();
                    e.Handled = true;
                    this.InvalidateVisual();
                }
            }
        }

        private void OnMouseMove(object sender, MouseEventArgs e)
        {
            if (e.Source != null && e.Source.GetType() == typeof(LoopFlag))
            {
                LoopFlag flag = (LoopFlag)e.Source;
                if (flag == null || flag.Parent.GetType() != typeof(Canvas))
                {
                    return;
                }

                // Any move over the flag shows white as a hover cue, but only a drag started by a
                // press changes the position.
                FlagColor = White;

                if (is_moving_)
                {
                    Canvas canvas = (Canvas)flag.Parent;
                    Point pos = e.GetPosition(canvas);
                    // Positions left of the canvas origin are ignored, so the flag never snaps to
                    // negative x.
                    if (pos.X >= 0)
                    {
                        nearest_ = GetNearestLine(pos.X);
                        Canvas.SetLeft(this, nearest_);
                    }
                    e.Handled = true;

                }
            }
        }

        private void OnMouseLeave(object sender, MouseEventArgs e)
        {
            if (e.Source != null && e.Source.GetType() == typeof(LoopFlag))
            {
                LoopFlag flag = (LoopFlag)e.Source;
                if (flag == null || flag.Parent.GetType() != typeof(Canvas))
                {
                    return;
                }

                // Restores the idle gray once the pointer leaves the flag.
                FlagColor = Gray;
            }
        }

        private void OnMouseUp(object sender, MouseButtonEventArgs e)
        {
            if (e.OriginalSource.GetType() == typeof(LoopFlag))
            {
                LoopFlag flag = (LoopFlag)e.Source;
                if (flag != null)
                {
                    is_moving_ = false;
                    flag.ReleaseMouseCapture();
                    FlagColor = Gray;
                    e.Handled = true;
                    // The drag ends first, then listeners receive the final snapped left.
                    OnLoopMove?.Invoke(this, nearest_);
                }
            }
        }

        private double GetNearestLine(double x)
        {
            // Halves round up, away from zero. With width 64, x = 96 gives 1.5, which rounds to
            // index 2 and a left of 128; x = 95 gives index 1 and a left of 64.
            int line_index = (int)Math.Round(x / edit_width_, MidpointRounding.AwayFromZero);
            return edit_width_ * line_index;
        }

        private static void OnValueChanged(DependencyObject dpobj, DependencyPropertyChangedEventArgs e)
        {

        }
    }
}
