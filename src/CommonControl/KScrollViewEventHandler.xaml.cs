/*
 * Forwards slider value changes from a control template back to the owning KScrollView. Each
 * handler looks up the sender's templated parent and, if it is a KScrollView, re-raises the change
 * there; otherwise the change is dropped.
 */
using System.Windows;

namespace dalroren.CommonControl
{
    public partial class KScrollViewEventHandler :ResourceDictionary
    {
        KScrollView GetScrollView(FrameworkElement obj)
        {
            if (obj == null)
            {
                return null;
            }
            return obj.TemplatedParent as KScrollView;
        }

        private void ScaleX_ValueChanged(object sender, RoutedPropertyChangedEventArgs<double> e)
        {
            GetScrollView(sender as FrameworkElement)?.OnScaleX_ValueChanged(sender, e);
        }

        private void ScaleY_ValueChanged(object sender, RoutedPropertyChangedEventArgs<double> e)
        {
            GetScrollView(sender as FrameworkElement)?.OnScaleY_ValueChanged(sender, e);
        }
    }
}
