/*
 * Extends ScrollViewer with two zoom sliders, found in its visual tree by the names ScaleX and
 * ScaleY, plus dependency properties for their values, size limits, visibility, the scrollbar
 * margins and the content column span. Ctrl+wheel steps ScaleX by a twentieth of its range,
 * Ctrl+Shift+wheel steps ScaleY by a tenth, and Shift+wheel scrolls one line sideways. Slider
 * changes come in through the resource-dictionary handlers, which call OnScaleX_ValueChanged or
 * OnScaleY_ValueChanged, and leave as this control's public events. The sliders are searched for
 * again on every wheel event rather than cached.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;

namespace dalroren.CommonControl
{
    public class KScrollView : ScrollViewer
    {
        /// <summary>
        /// ScaleX_ValueChanged is raised later through the dispatcher queue, while
        /// ScaleY_ValueChanged is raised synchronously.
        /// </summary>
        public event RoutedPropertyChangedEventHandler<double> ScaleX_ValueChanged;
        public event RoutedPropertyChangedEventHandler<double> ScaleY_ValueChanged;

        public static readonly DependencyProperty ScaleXMaxWidthProperty = DependencyProperty.Register("ScaleXMaxWidth", typeof(double), typeof(KScrollView),
            new PropertyMetadata(0d));

        public static readonly DependencyProperty ScaleYMaxHeightProperty = DependencyProperty.Register("ScaleYMaxHeight", typeof(double), typeof(KScrollView),
            new PropertyMetadata(0d));

        /// <summary>
        /// By default ScaleX is shown and ScaleY is collapsed; the wheel handler ignores any slider
        /// whose own Visibility is not Visible.
        /// </summary>
        public static readonly DependencyProperty ScaleXVisibilityProperty = DependencyProperty.Register("ScaleXVisibility", typeof(Visibility), typeof(KScrollView),
            new PropertyMetadata(Visibility.Visible));

        public static readonly DependencyProperty ScaleYVisibilityProperty = DependencyProperty.Register("ScaleYVisibility", typeof(Visibility), typeof(KScrollView),
            new PropertyMetadata(Visibility.Collapsed));

        public static readonly DependencyProperty ScaleXValueProperty = DependencyProperty.Register("ScaleXValue", typeof(double), typeof(KScrollView),
            new PropertyMetadata(0d));

        public static readonly DependencyProperty ScaleYValueProperty = DependencyProperty.Register("ScaleYValue", typeof(double), typeof(KScrollView),
            new PropertyMetadata(0d));

        public static readonly DependencyProperty ContentColumnSpanProperty = DependencyProperty.Register("ContentColumnSpan", typeof(int), typeof(KScrollView), new PropertyMetadata(2));

        /// <summary>
        /// The defaults leave a 3-unit gap on the right of the horizontal bar and below the
        /// vertical bar.
        /// </summary>
        public static readonly DependencyProperty HorizontalScrollBarMarginProperty = DependencyProperty.Register("HorizontalScrollBarMargin", typeof(Thickness), typeof(KScrollView),
            new PropertyMetadata(new Thickness(0, 0, 3, 0)));

        public static readonly DependencyProperty VerticalScrollBarMarginProperty = DependencyProperty.Register("VerticalScrollBarMargin", typeof(Thickness), typeof(KScrollView),
            new PropertyMetadata(new Thickness(0, 0, 0, 3)));


        /// <summary>
        /// Searches the visual tree below parent, depth first, for the first element of type T,
        /// checking each child before its descendants. With a name, it matches only an element with
        /// that name whose TemplatedParent is templated_parent. With a null or empty name, the
        /// first T found wins. Returns null if parent is null or nothing matches.
        /// </summary>
        public T FindChild<T>(DependencyObject templated_parent, DependencyObject parent, string childName) where T :
    DependencyObject
        {
            // Confirm parent is valid. 
            if (parent == null) return null;
            T foundChild = null;
            int childrenCount = VisualTreeHelper.GetChildrenCount(parent);
            for (int i = 0; i < childrenCount; i++)
            {
                var child = VisualTreeHelper.GetChild(parent, i); // If the child is not of the request child type 
                T childType = child as T;
                // Children of other types are always searched below, so named parts nested inside
                // panels or borders are still reached.
                if (childType == null)

                {
                    // recursively drill down the tree 
                    foundChild = FindChild<T>(templated_parent, child, childName);
                    // If the child is found, break so we do not overwrite the found child. 
                    if (foundChild != null) break;
                }
                else if (!string.IsNullOrEmpty(childName))
                {
                    var frameworkElement = child as FrameworkElement;
                    // A T whose TemplatedParent is a different element is skipped together with
                    // its whole subtree, so same-named parts inside nested templates never match.
                    if (frameworkElement.TemplatedParent != templated_parent) continue;

                    // If the child's name is set for search 
                    if (frameworkElement != null && frameworkElement.Name == childName)

                    {
                        // if the child's name is of the request name 
                        foundChild = (T)child; break;
                    }
                    // recursively drill down the tree 
                    foundChild = FindChild<T>(templated_parent, child, childName);
                    // If the child is found, break so we do not overwrite the found child. 
                    if (foundChild != null) break;
                }
                else
                {
                    // child element found. 
                    foundChild = (T)child;
                    break;
                }


            }
            return foundChild;

        }

        /// <summary>
        /// Makes the theme look up a style keyed to KScrollView instead of inheriting
        /// ScrollViewer's.
        /// </summary>
        static KScrollView()
        {
            DefaultStyleKeyProperty.OverrideMetadata(typeof(KScrollView), new FrameworkPropertyMetadata(typeof(KScrollView)));
        }

        public void OnScaleX_ValueChanged(object sender, RoutedPropertyChangedEventArgs<double> e)
        {
            // InvokeAsync captures sender and e and runs subscribers only after the current slider
            // change finishes processing.
            Dispatcher.InvokeAsync(() => ScaleX_ValueChanged?.Invoke(sender, e));

        }

        public void OnScaleY_ValueChanged(object sender, RoutedPropertyChangedEventArgs<double> e)
        {
            ScaleY_ValueChanged?.Invoke(sender, e);
        }

        public int ContentColumnSpan
        {
            get { return (int)GetValue(ContentColumnSpanProperty); }

            set { SetValue(ContentColumnSpanProperty, value); }
        }
        public double ScaleYValue
        {
            get { return (double)GetValue(ScaleYValueProperty); }

            set { SetValue(ScaleYValueProperty, value); }
        }
        public double ScaleXValue
        {
            get { return (double)GetValue(ScaleXValueProperty); }

            set { SetValue(ScaleXValueProperty, value); }
        }
        public Visibility ScaleXVisibility
        {
            get { return (Visibility)GetValue(ScaleXVisibilityProperty); }

            set { SetValue(ScaleXVisibilityProperty, value); }
        }
        public Visibility ScaleYVisibility
        {
            get { return (Visibility)GetValue(ScaleYVisibilityProperty); }

            set { SetValue(ScaleYVisibilityProperty, value); }
        }
        public double ScaleXMaxWidth
        {
            get { return (double)GetValue(ScaleXMaxWidthProperty); }

            set { SetValue(ScaleXMaxWidthProperty, value); }
        }
        public double ScaleYMaxHeight
        {
            get { return (double)GetValue(ScaleYMaxHeightProperty); }

            set { SetValue(ScaleYMaxHeightProperty, value); }
        }
        public Thickness HorizontalScrollBarMargin
        {
            get { return (Thickness)GetValue(HorizontalScrollBarMarginProperty); }

            set { SetValue(HorizontalScrollBarMarginProperty, value); }
        }
        public Thickness VerticalScrollBarMargin
        {
            get { return (Thickness)GetValue(VerticalScrollBarMarginProperty); }

            set { SetValue(VerticalScrollBarMarginProperty, value); }
        }

        /// <summary>
        /// The preview (tunnelling) event runs before the content sees the wheel. Any case left
        /// unhandled here falls through to ScrollViewer's normal vertical scrolling.
        /// </summary>
        protected override void OnPreviewMouseWheel(MouseWheelEventArgs e)
        {


            // Shift is read once and used both for choosing vertical zoom and for sideways
            // scrolling.
            bool shiftDown = Keyboard.IsKeyDown(Key.LeftShift) || Keyboard.IsKeyDown(Key.RightShift);

            if (Keyboard.IsKeyDown(Key.LeftCtrl) || Keyboard.IsKeyDown(Key.RightCtrl))
            {
                if (shiftDown)
                {
                    // Passing this as the templated parent limits the match to this control's own
                    // ScaleY part.
                    Slider scale_slider = FindChild<Slider>(this, this, "ScaleY");
                    // When ScaleY is missing or hidden, the method returns without setting
                    // Handled, so the wheel scrolls vertically as usual.
                    if (scale_slider == null || scale_slider.Visibility != Visibility.Visible)
                    {
                        return;
                    }

                    // One notch moves a tenth of the range; for example, with Minimum 0 and
                    // Maximum 100 the step is 10, and a Value of 95 moved up gives 105, which is
                    // clamped to 100.
                    double delta_value = (scale_slider.Maximum - scale_slider.Minimum) / 10.0;
                    // Only the sign of Delta counts, so a fast or high-resolution notch moves
                    // exactly one step. A Delta of 0 counts as downward.
                    double f = scale_slider.Value + (e.Delta > 0 ? delta_value : -delta_value);
                    if (f < scale_slider.Minimum)
                    {
                        f = scale_slider.Minimum;
                    }
                    if (f > scale_slider.Maximum)
                    {
                        f = scale_slider.Maximum;
                    }
                    scale_slider.Value = f;
                }
                else
                {
                    Slider scale_slider = FindChild<Slider>(this, this, "ScaleX");
                    if (scale_slider == null || scale_slider.Visibility != Visibility.Visible)
                    {
                        return;
                    }

                    // The horizontal step is finer at a twentieth of the range; for example, with
                    // Minimum 1 and Maximum 5 the step is 0.2, and a Value of 1.1 moved down gives
                    // 0.9, which is clamped to 1.
                    double delta_value = (scale_slider.Maximum - scale_slider.Minimum) / 20.0;
                    double f = scale_slider.Value + (e.Delta > 0 ? delta_value : -delta_value);
                    if (f < scale_slider.Minimum)
                    {
                        f = scale_slider.Minimum;
                    }
                    if (f > scale_slider.Maximum)
                    {
                        f = scale_slider.Maximum;
                    }
                    // Setting Value makes the slider raise its own ValueChanged; no event is
                    // raised directly from here.
                    scale_slider.Value = f;
                }
                // Marking the event handled stops the ScrollViewer from also scrolling vertically
                // after a zoom step.
                e.Handled = true;
                return;
            }
            else if (shiftDown && ScrollInfo.CanHorizontallyScroll)
            {
                // This branch runs only when the content can scroll sideways; otherwise
                // Shift+wheel stays unhandled and scrolls vertically.
                if (e.Delta > 0)
                {
                    LineLeft();
                }
                else
                {
                    LineRight();
                }
                // Handled prevents the same notch from also scrolling vertically.
                e.Handled = true;
            }
        }
    }
}
