/*
 * This overlay step follows the main window's KButton named ExitEditView. Each layout pass while
 * it is visible writes the button's rectangle, lifted ten units and two narrower, into Bounds.
 * Each pass then rebuilds ClipBack's clip by subtracting every rectangle from
 * UserHelperUtilities.GetClipRectangles from the control's full area. Clicks on the Pre and Next
 * buttons go to OnPre and OnNext. The Exit button forgets the tracked button and then raises
 * OnExit.
 */
using System;
using System.Diagnostics.Eventing.Reader;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Shapes;

namespace dalroren.components
{
    /// <summary>
    /// Interaction logic for UserHelperPage8.xaml
    /// </summary>
    public partial class UserHelperPage8 : UserControl
    {
        public EventHandler OnExit;
        public EventHandler OnPre;
        public EventHandler OnNext;

        public static readonly DependencyProperty BoundsProperty =
            DependencyProperty.Register(nameof(Bounds), typeof(Rect), typeof(UserHelperPage8), new PropertyMetadata(new Rect(0, 36, 180, 58)));
        /// <summary>
        /// Unchanged rects are skipped, so layout passes that only repeat the same numbers do not
        /// write the property.
        /// </summary>
        public Rect Bounds
        {
            get => (Rect)GetValue(BoundsProperty);
            set
            {
                if ((Rect)GetValue(BoundsProperty) != value)
                {
                    SetValue(BoundsProperty, value);
                }
            }
        }

        dalroren.CommonControl.KButton ExitEditView;
        public UserHelperPage8()
        {
            DataContext = this;
            InitializeComponent();
            // The button is looked up once, by name, from the application's main window. If the
            // lookup yields null, Bounds keeps its registered default.
            ExitEditView = VisualHelper.FindChild<dalroren.CommonControl.KButton>(null, Application.Current.MainWindow, "ExitEditView");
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
            // Nulling the field first means any layout pass after exit leaves Bounds where it was.
            ExitEditView = null;
            OnExit?.Invoke(sender, e);
        }
        private void OnLayoutUpdated(object sender, EventArgs e)
        {
            if (ExitEditView != null && Visibility == Visibility.Visible)
            {
                Rect rect = VisualHelper.BoundsTransformTo(ExitEditView, this);
                // Example: a button at (100, 200, 80, 30) gives (100, 190, 78, 30). A button
                // narrower than 2 gets width 0, because the Rect constructor throws on negative
                // sizes.
                Bounds = new Rect(rect.Left, rect.Top-10, Math.Max(rect.Width - 2, 0), Math.Max(rect.Height, 0));
            }

            Geometry clipGeo = new RectangleGeometry(new Rect(0, 0, ActualWidth, ActualHeight));
            var clips = UserHelperUtilities.GetClipRectangles(this);
            foreach (Rectangle helper in clips)
            {
                Geometry geo = helper.RenderedGeometry;
                Point vec = helper.TranslatePoint(new Point(), ClipBack);
                // RenderedGeometry has its origin at the rectangle itself, so it is offset to the
                // rectangle's position inside ClipBack before it is subtracted.
                geo.Transform = new TranslateTransform(vec.X, vec.Y);
                clipGeo = Geometry.Combine(clipGeo, geo, GeometryCombineMode.Exclude, null);
            }

            // An empty XOR shows the clip would not change, so the existing one is kept.
            if (ClipBack.Clip == null ||
                !Geometry.Combine(ClipBack.Clip, clipGeo, GeometryCombineMode.Xor, null).IsEmpty())
            {
                ClipBack.Clip = clipGeo;
            }
        }
    }
}
