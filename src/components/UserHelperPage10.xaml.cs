/*
 * Runs one page of a step-by-step helper overlay. It passes its back, next and exit clicks to
 * subscribed handlers. On each layout pass it places Bounds over the main window's
 * VolumeScrollViewer, then builds a clip for ClipBack with each rectangle from GetClipRectangles
 * cut out.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Shapes;
using static dalroren.UserHelperUtilities;

namespace dalroren.components
{

    public partial class UserHelperPage10 : UserControl
    {
        public EventHandler OnExit;
        public EventHandler OnPre;
        public EventHandler OnNext;
        private ScrollViewer VolumeScrollViewer;
        /// <summary>
        /// Default rectangle used until a layout pass finds the scroll viewer.
        /// </summary>
        public static readonly DependencyProperty BoundsProperty = DependencyProperty.Register("Bounds", typeof(Rect), typeof(UserHelperPage10), new PropertyMetadata(new Rect(0, 36, 180, 58)));
        /// <summary>
        /// Writes only on change, so a layout pass that yields the same rectangle raises no
        /// property change.
        /// </summary>
        public Rect Bounds { get { return (Rect)GetValue(BoundsProperty); } set { if ((Rect)GetValue(BoundsProperty) != value) { SetValue(BoundsProperty, value); } } }



        public UserHelperPage10()
        {
            DataContext = this;
            this.InitializeComponent();
            // Looked up once; if nothing is found it stays null and Bounds keeps its default.
            VolumeScrollViewer = VisualHelper.FindChild<ScrollViewer>(null, Application.Current.MainWindow, "VolumeScrollViewer");
        }

        private void Pre_Click(object sender, RoutedEventArgs e)
        {
            OnPre?.Invoke(sender, e);
        }

        private void Next_Click(object sender, RoutedEventArgs e)
        {
            OnNext?.Invoke(sender, e);
        }

        private void Exit_Click(object sender, RoutedEventArgs e)
        {
            // Dropping the reference stops later layout passes from moving Bounds.
            VolumeScrollViewer = null;
            OnExit?.Invoke(sender, e);
        }

        private void OnLayoutUpdated(object sender, EventArgs e)
        {
            if (VolumeScrollViewer != null && Visibility == Visibility.Visible)
            {
                Rect r = VisualHelper.BoundsTransformTo(VolumeScrollViewer, this);
                // Example: r = (20, 100, 300, 40) gives (20, 90, 298, 40).
                Bounds = new Rect(r.Left, r.Top - 10, Math.Max(r.Width - 2, 0), Math.Max(r.Height, 0));
            }

            Geometry geo = new RectangleGeometry(new Rect(0, 0, ActualWidth, ActualHeight));
            foreach (Rectangle rect in GetClipRectangles(this))
            {
                Geometry geoClip = rect.RenderedGeometry;
                // Each rectangle's geometry is shifted to its offset within ClipBack before being
                // excluded.
                Point p = rect.TranslatePoint(new Point(0, 0), ClipBack);
                geoClip.Transform = new TranslateTransform(p.X, p.Y);
                geo = Geometry.Combine(geo, geoClip, GeometryCombineMode.Exclude, null);
            }
            // Reassigns the clip only when none exists or the new shape differs, since an empty
            // XOR means they match.
            if (ClipBack.Clip == null || !Geometry.Combine(ClipBack.Clip, geo, GeometryCombineMode.Xor, null).IsEmpty())
            {
                ClipBack.Clip = geo;
            }
        }
    }
}
