/*
 * Second guide page, with Pre, Next and Exit. On each layout pass it measures the main window's
 * info_panel relative to itself, publishes an inset rectangle as Bounds, and rebuilds the ClipBack
 * mask with holes over the clip rectangles. Exit clears the panel reference so later layout passes
 * stop moving Bounds.
 */
using System;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;

namespace dalroren.components
{
    /// <summary>
    /// UserHelperPage2.xaml 的交互逻辑
    /// </summary>
    public partial class UserHelperPage2 : UserControl
    {
        /// <summary>
        /// Default rectangle used until info_panel is found and the page is visible during a layout
        /// pass.
        /// </summary>
        public static readonly DependencyProperty BoundsProperty = DependencyProperty.Register("Bounds", typeof(Rect), typeof(UserHelperPage2),
            new PropertyMetadata(new Rect(0, 36, 180, 58)));

        public Rect Bounds
        {
            get
            {
                return (Rect)GetValue(BoundsProperty);
            }
            set
            {
                // Equal rectangles are not written back, so repeated layout passes raise no change
                // notifications.
                if ((Rect)GetValue(BoundsProperty) != value)
                    SetValue(BoundsProperty, value);
            }
        }

        public EventHandler OnExit;
        public EventHandler OnPre;
        public EventHandler OnNext;

        private StackPanel info_panel = null;

        public UserHelperPage2()
        {
            this.DataContext = this;
            this.InitializeComponent();

            // Searched once from the application's main window; a missing panel leaves Bounds at
            // its default.
            info_panel = VisualHelper.FindChild<StackPanel>(null, Application.Current.MainWindow, "info_panel");
        }

        private void Pre_Click(object sender, RoutedEventArgs e)
        {
            if (OnPre != null)
                OnPre(sender, e);
        }

        private void Next_Click(object sender, RoutedEventArgs e)
        {
            if (OnNext != null)
                OnNext(sender, e);
        }

        private void Exit_Click(object sender, RoutedEventArgs e)
        {
            this.info_panel = null;
            if (OnExit != null)
                OnExit(sender, e);
        }

        private void OnLayoutUpdated(object sender, EventArgs e)
        {
            if (info_panel != null && this.Visibility == Visibility.Visible)
            {
                var bounds = VisualHelper.BoundsTransformTo(info_panel, this);
                // Insets 16 on each side horizontally, 2 from the top and 20 off the height,
                // clamped at 0. A panel at (100,40) sized 200x80 gives (116,42) sized 168x60.
                Bounds = new Rect(bounds.Left + 16, bounds.Top + 2, Math.Max(bounds.Width - 32, 0), Math.Max(bounds.Height - 20, 0));
            }
            // 更新剪切蒙版
            Geometry rect_g = new RectangleGeometry(new Rect(0, 0, this.ActualWidth, this.ActualHeight));
            // Subtracts each clip rectangle, placed at its position inside ClipBack, from a
            // rectangle covering the whole control.
            foreach (var r in UserHelperUtilities.GetClipRectangles(this))
            {
                var g = r.RenderedGeometry;
                Point p = r.TranslatePoint(new Point(0.0, 0.0), ClipBack);
                g.Transform = new TranslateTransform(p.X, p.Y);
                rect_g = Geometry.Combine(rect_g, g, GeometryCombineMode.Exclude, null);
            }
            // An empty Xor means the new mask covers exactly the old area, so assignment happens
            // only on first use or when the shape differs.
            if (ClipBack.Clip == null || !Geometry.Combine(ClipBack.Clip, rect_g, GeometryCombineMode.Xor, null).IsEmpty())
            {
                ClipBack.Clip = rect_g;
            }
        }
    }
}
