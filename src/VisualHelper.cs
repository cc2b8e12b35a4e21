/*
 * Visual tree helpers of the user guide pages: FindChild looks a named element of type T up below
 * parent, BoundsTransformTo gives an element's bounds in the coordinates of another element.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;

namespace dalroren
{
    public static class VisualHelper
    {
        /// <summary>
        /// Depth-first search below parent for a T named childName (any T when childName is empty)
        /// whose TemplatedParent is templated_parent or the presenter of a data template.
        /// </summary>
        public static T FindChild<T>(DependencyObject templated_parent, DependencyObject parent, string childName) where T : DependencyObject
        {
            if (parent == null)
            {
                return null;
            }
            int count = VisualTreeHelper.GetChildrenCount(parent);
            for (int i = 0; i < count; i++)
            {
                DependencyObject child = VisualTreeHelper.GetChild(parent, i);
                if (child is T found)
                {
                    if (string.IsNullOrEmpty(childName))
                    {
                        return found;
                    }
                    // Unlike KScrollView.FindChild, a T from another control's template is not a match but
                    // its subtree is still searched (the window's template root Border holds the whole
                    // window); the rows a data template makes (the track rows) match.
                    FrameworkElement element = child as FrameworkElement;
                    if (element != null && (element.TemplatedParent == templated_parent || element.TemplatedParent is ContentPresenter) && element.Name == childName)
                    {
                        return found;
                    }
                }
                T result = FindChild<T>(templated_parent, child, childName);
                if (result != null)
                {
                    return result;
                }
            }
            return null;
        }

        /// <summary>
        /// element's bounds (0, 0, ActualWidth, ActualHeight) in target's coordinates.
        /// </summary>
        public static Rect BoundsTransformTo(FrameworkElement element, Visual target)
        {
            GeneralTransform transform = element.TransformToVisual(target);
            return transform.TransformBounds(new Rect(0, 0, element.ActualWidth, element.ActualHeight));
        }
    }
}
