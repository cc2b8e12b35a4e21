/*
 * Routes the Checked and Unchecked events of the check box in the NoteComboBox template, which
 * lives in a resource dictionary, to the combo box instance that owns that template.
 */
using System.Windows;
using System.Windows.Controls;

namespace dalroren.CommonControl
{
    public partial class CustomComboBoxCheckBoxEventHandler : ResourceDictionary
    {
        /// <summary>
        /// Returns null for a null element or one not created by a NoteComboBox template; a
        /// non-null argument must be a FrameworkElement or the cast throws.
        /// </summary>
        private NoteComboBox GetComboBox(DependencyObject obj)
        {
            if (obj == null)
            {
                return null;
            }
            FrameworkElement ele = (FrameworkElement)obj;
            if (ele.TemplatedParent is NoteComboBox)
            {
                return (NoteComboBox)ele.TemplatedParent;
            }
            else
            {
                return null;
            }
        }
        private void OnCheckBoxChecked(object sender, RoutedEventArgs e)
        {
            NoteComboBox comboBox = GetComboBox(sender as DependencyObject);
            comboBox?.OnCheckBoxChecked(sender,e);
        }
        private void OnCheckBoxUnchecked(object sender, RoutedEventArgs e)
        {
            NoteComboBox comboBox = GetComboBox(sender as DependencyObject);
            comboBox?.OnCheckBoxUnchecked(sender, e);
        }
    }
}
