/*
 * Provides two ways to scroll a ScrollViewer through ordinary writable double properties.
 * ScrollViewerBehavior attaches HorizontalOffset and VerticalOffset to any element, and
 * AnimationScrollViewer subclasses ScrollViewer with its own h_offset and v_offset. In both, a
 * change callback forwards the new value to ScrollToHorizontalOffset or ScrollToVerticalOffset.
 * Because ScrollViewer's own offsets are read-only, a storyboard or binding can target these
 * properties instead to move the view.
 */
using System;
using System.Windows;
using System.Windows.Controls;

namespace dalroren.components
{
    public static class ScrollViewerBehavior
    {
        /// <summary>
        /// Default 0.0. The callback runs only when the stored value actually changes, so setting
        /// the same offset twice scrolls only once.
        /// </summary>
        public static readonly DependencyProperty HorizontalOffsetProperty =
            DependencyProperty.RegisterAttached("HorizontalOffset",
            typeof(double),
            typeof(ScrollViewerBehavior),
            new UIPropertyMetadata(0.0, OnHorizontalOffsetChanged));

        public static void SetHorizontalOffset(FrameworkElement target, double value)
        {
            target.SetValue(HorizontalOffsetProperty, value);
        }

        public static double GetHorizontalOffset(FrameworkElement target)
        {
            return (double)target.GetValue(HorizontalOffsetProperty);
        }

        /// <summary>
        /// The property can be attached to any FrameworkElement, but only a ScrollViewer reacts; on
        /// any other element the value is stored and nothing scrolls.
        /// </summary>
        private static void OnHorizontalOffsetChanged(DependencyObject target, DependencyPropertyChangedEventArgs e)
        {
            var scrollViewer = target as ScrollViewer;
            scrollViewer?.ScrollToHorizontalOffset((double)e.NewValue);
        }

        public static readonly DependencyProperty VerticalOffsetProperty =
            DependencyProperty.RegisterAttached("VerticalOffset",
            typeof(double),
            typeof(ScrollViewerBehavior),
            new UIPropertyMetadata(0.0, OnVerticalOffsetChanged));

        public static void SetVerticalOffset(FrameworkElement target, double value)
        {
            target.SetValue(VerticalOffsetProperty, value);
        }

        public static double GetVerticalOffset(FrameworkElement target)
        {
            return (double)target.GetValue(VerticalOffsetProperty);
        }

        private static void OnVerticalOffsetChanged(DependencyObject target, DependencyPropertyChangedEventArgs e)
        {
            var scrollViewer = target as ScrollViewer;
            scrollViewer?.ScrollToVerticalOffset((double)e.NewValue);
        }
    }

    public class AnimationScrollViewer : ScrollViewer
    {
        /// <summary>
        /// These fields are assigned in the static constructor rather than inline, before any
        /// instance can read them.
        /// </summary>
        public static DependencyProperty v_offsetProperty;
        public static DependencyProperty h_offsetProperty;

        static AnimationScrollViewer()
        {
            // PropertyMetadata is given only a callback, so the default is default(double), 0.0,
            // and no scroll happens until a different value is set.
            v_offsetProperty = DependencyProperty.Register("v_offset",
                                                           typeof(Double),
                                                           typeof(AnimationScrollViewer),
                                                         new PropertyMetadata(OnVerticalChanged));

            h_offsetProperty = DependencyProperty.Register("h_offset",
                                                           typeof(Double),
                                                           typeof(AnimationScrollViewer),
                                                         new PropertyMetadata(OnHorizontalChanged));
            // Points the default style lookup at this subclass's type, so its template comes from
            // a style keyed to AnimationScrollViewer rather than ScrollViewer's.
            DefaultStyleKeyProperty.OverrideMetadata(typeof(AnimationScrollViewer), (new FrameworkPropertyMetadata(typeof(AnimationScrollViewer))));
        }

        /// <summary>
        /// Forwards each new v_offset to the base scroll method; the offset the viewer ends at
        /// follows ScrollViewer's own handling of the requested value.
        /// </summary>
        private static void OnVerticalChanged(DependencyObject ss_dependency, DependencyPropertyChangedEventArgs ss_evenargs)
        {
            (ss_dependency as AnimationScrollViewer).ScrollToVerticalOffset((double)ss_evenargs.NewValue);
        }

        private static void OnHorizontalChanged(DependencyObject ss_dependency, DependencyPropertyChangedEventArgs ss_evenargs)
        {
            (ss_dependency as AnimationScrollViewer).ScrollToHorizontalOffset((double)ss_evenargs.NewValue);
        }

        /// <summary>
        /// CLR wrapper over h_offsetProperty; setting it goes through SetValue so
        /// OnHorizontalChanged fires, just as when an animation drives the property.
        /// </summary>
        public double h_offset
        {
            get
            {
                return (double)GetValue(h_offsetProperty);
            }
            set
            {
                SetValue(h_offsetProperty, value);
            }
        }

        public double v_offset
        {
            get
            {
                return (double)GetValue(v_offsetProperty);
            }
            set
            {
                SetValue(v_offsetProperty, value);
            }
        }

        public AnimationScrollViewer()
        {
            System.Console.WriteLine("hihi");
        }

    }
}
