/*
 * A ComboBox with a rounded border and an optional check box, reporting the box's state through
 * two events. The template's check box handlers call OnCheckBoxChecked and OnCheckBoxUnchecked,
 * which raise CheckBoxChecked with true or CheckBoxUnchecked with false and pass the check box as
 * sender. A private command reaches the same events by reading the box's IsChecked instead.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using dalroren.ViewModel;
using System;
namespace dalroren.CommonControl
{
    public class NoteComboBox : ComboBox
    {
        /// <summary>
        /// Bound by the template to its outer Border; defaults to square corners, all zero.
        /// </summary>
        public static readonly DependencyProperty CornerRadiusProperty = DependencyProperty.Register("CornerRadius",
                                                                                                      typeof(CornerRadius),
                                                                                                      typeof(NoteComboBox),
                                                                                                      new PropertyMetadata(
                                                                                                          new CornerRadius(0,
                                                                                                                           0,
                                                                                                                           0,
                                                                                                                           0)));

        /// <summary>
        /// Typed as Visibility rather than bool so the template can bind it straight to the check
        /// box; Collapsed by default, so the box stays hidden until a caller sets Visible.
        /// </summary>
        public static readonly DependencyProperty ShowCheckBoxProperty = DependencyProperty.Register("ShowCheckBox",
                                                                                                     typeof(Visibility),
                                                                                                     typeof(NoteComboBox),
                                                                                                     new PropertyMetadata(
                                                                                                         Visibility.
                                                                                                             Collapsed));
        public NoteComboBox()
        {
            // Wraps OnCheckBoxClicked in a RelayCommand; the command expects the CheckBox itself
            // as its parameter.
            OnCheckBoxClickedCommand = new RelayCommand(OnCheckBoxClicked);
            
        }
        public event EventHandler<bool> CheckBoxChecked;

        public event EventHandler<bool> CheckBoxUnchecked;



        public CornerRadius CornerRadius
        {
            get { return (CornerRadius) GetValue(CornerRadiusProperty); }
            set { SetValue(CornerRadiusProperty, value); }
        }

        public Visibility ShowCheckBox
        {
            get { return (Visibility) GetValue(ShowCheckBoxProperty); }
            set { SetValue(ShowCheckBoxProperty, value); }
        }

        static NoteComboBox()
        {
            // Makes WPF apply the implicit style keyed by this type, whose template adds the check
            // box, instead of the plain ComboBox style.
            DefaultStyleKeyProperty.OverrideMetadata(typeof(NoteComboBox), new FrameworkPropertyMetadata(typeof(NoteComboBox)));
            
        }
        private ICommand OnCheckBoxClickedCommand { get; set; }

        private void OnCheckBoxClicked(object sender)
        {
            CheckBox cb = sender as CheckBox;
            if (cb != null)
            {
                // IsChecked is nullable, so an indeterminate (null) state falls to the else branch
                // and is reported as unchecked.
                if(cb.IsChecked == true)
                {
                    CheckBoxChecked?.Invoke(sender, true);
                }
                else
                {
                    CheckBoxUnchecked?.Invoke(sender, false);
                }
            }
        }
        /// <summary>
        /// Public so the resource dictionary's handlers can forward to it; the RoutedEventArgs are
        /// not passed on.
        /// </summary>
        public void OnCheckBoxChecked(object sender, RoutedEventArgs e)
        {
            CheckBoxChecked?.Invoke(sender, true);
        }
         public void OnCheckBoxUnchecked(object sender, RoutedEventArgs e)
        {
            CheckBoxUnchecked?.Invoke(sender, false);
        }
    }
}
