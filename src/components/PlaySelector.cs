/*
 * Places a marker on a Canvas and keeps its horizontal offset consistent when a zoom factor
 * changes. X holds the current pixel offset. SetScaleX and UpdateScaleView each derive a new
 * offset from X and the stored factor, save the new factor, then call SetPos, which writes X and
 * Canvas.Left together. Title visibility and selector kind are dependency properties, and the
 * DataContext is the control itself.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;

namespace dalroren.components
{
    public partial class PlaySelector : UserControl
    {
        /// <summary>
        /// Registered under the name "WithTitle", matching the CLR wrapper below rather than the
        /// field name; bindings resolve by the registered name.
        /// </summary>
        public static readonly DependencyProperty IsTitleVisibleProperty = DependencyProperty.Register(
        "WithTitle", typeof(Visibility), typeof(PlaySelector),
            new PropertyMetadata(Visibility.Collapsed, OnValueChanged));
        public static readonly DependencyProperty SelectorTypeProperty = DependencyProperty.Register(
        "Type", typeof(SelectorType), typeof(PlaySelector),
            new PropertyMetadata(SelectorType.ORIGIN, OnValueChanged));
        public enum SelectorType
        {
            ORIGIN = 0,
            TRACK_VIEW = 1,
        }
        public Visibility WithTitle
        {
            get { return (Visibility)GetValue(IsTitleVisibleProperty); }
            set { SetValue(IsTitleVisibleProperty, value); }
        }
        public SelectorType Type
        {
            get { return (SelectorType)GetValue(SelectorTypeProperty); }
            set { SetValue(SelectorTypeProperty, value); }
        }
        public double X { get; set; }
        public double ScaleView { get; set; } = 1.0f;
        private double scale_x_ = 1.0;
        public PlaySelector()
        {
            this.WithTitle = Visibility.Visible;
            this.Type = SelectorType.ORIGIN;
            this.DataContext = this;
            InitializeComponent();
        }
        /// <summary>
        /// Leaves Type at its metadata default of ORIGIN; false gives Hidden, which still reserves
        /// layout space, unlike Collapsed.
        /// </summary>
        public PlaySelector(bool with_title_)
        {
            this.WithTitle = with_title_ ? Visibility.Visible : Visibility.Hidden;
            this.DataContext = this;
            InitializeComponent();
        }
        public void UpdateSelectorColor(Color color)
        {
            TrackColor.Background = new SolidColorBrush(color);
        }
        public void SetScaleX(double scale_x)
        {
            // Converts X from the old factor to the new one before scale_x_ is overwritten, e.g. X
            // 100 at factor 1 moved to factor 2 gives 200.
            var pos = X / scale_x_ * scale_x;
            scale_x_ = scale_x;
            SetPos(pos);
        }
        public double GetScaleX()
        {
            return scale_x_;
        }
        public bool IsScaleView()
        {
            return ScaleView != 1.0;
        }
        public void UpdateScaleView(double scale)
        {
            // The ratio runs the other way from SetScaleX: X 100 with ScaleView 1 and a new scale
            // of 2 gives 50.
            var pos = X / scale * this.ScaleView;
            this.ScaleView = scale;
            SetPos(pos);
        }
        public void SetPos(double x)
        {
            X = x;
            // Canvas.SetLeft only affects layout when the parent panel is a Canvas.
            Canvas.SetLeft(this, X);
        }

        private static void OnValueChanged(DependencyObject dpobj, DependencyPropertyChangedEventArgs e)
        {

        }
    }
}
