/*
 * An image button that holds one picture for each visual state, in an unchecked set and a checked
 * set, plus the Stretch mode used to draw them. The class only stores these values as dependency
 * properties, so a style or template can bind to them and pick the picture by IsEnabled,
 * IsMouseOver, IsPressed and IsChecked. It does no drawing or switching itself. Clicking behaves
 * as for any Button and leaves IsChecked unchanged.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;

namespace dalroren.CommonControl
{
    public class KButton : Button
    {
        /// <summary>
        /// Defaults to Fill, which scales the picture to the button's size without keeping its
        /// aspect ratio.
        /// </summary>
        public static readonly DependencyProperty StretchProperty = DependencyProperty.Register("Stretch",
                                                                                                typeof(Stretch),
                                                                                                typeof(KButton),
                                                                                                new PropertyMetadata(Stretch.Fill));
        /// <summary>
        /// A plain stored flag: nothing in this class sets it, so callers or bindings must keep it
        /// in step with the state they want shown. It defaults to false.
        /// </summary>
        public static readonly DependencyProperty IsCheckedProperty =
            DependencyProperty.Register("IsChecked", typeof (bool), typeof (KButton), new PropertyMetadata(false));

        /// <summary>
        /// The unchecked pictures are Normal, Hover, Pressed and Disable; each has no default value
        /// and reads as null until set.
        /// </summary>
        public static readonly DependencyProperty NormalProperty = DependencyProperty.Register("Normal",
                                                                                               typeof(ImageSource),
                                                                                               typeof(KButton),
                                                                                               new PropertyMetadata(
                                                                                                   ));

        public static readonly DependencyProperty HoverProperty = DependencyProperty.Register("Hover",
                                                                                              typeof(ImageSource),
                                                                                              typeof(KButton),
                                                                                              new PropertyMetadata());

        public static readonly DependencyProperty PressedProperty = DependencyProperty.Register("Pressed",
                                                                                                typeof(ImageSource),
                                                                                                typeof(KButton),
                                                                                                new PropertyMetadata());

        public static readonly DependencyProperty DisableProperty = DependencyProperty.Register("Disable",
                                                                                                typeof(ImageSource),
                                                                                                typeof(KButton),
                                                                                                new PropertyMetadata());

        /// <summary>
        /// The checked set mirrors the four unchecked pictures and likewise defaults to null.
        /// </summary>
        public static readonly DependencyProperty CheckedNormalProperty = DependencyProperty.Register("CheckedNormal",
                                                                                                      typeof(
                                                                                                          ImageSource),
                                                                                                      typeof(KButton),
                                                                                                      new PropertyMetadata
                                                                                                          ());

        public static readonly DependencyProperty CheckedHoverProperty = DependencyProperty.Register("CheckedHover",
                                                                                                     typeof(
                                                                                                         ImageSource),
                                                                                                     typeof(KButton),
                                                                                                     new PropertyMetadata
                                                                                                         ());

        public static readonly DependencyProperty CheckedPressedProperty = DependencyProperty.Register(
            "CheckedPressed", typeof(ImageSource), typeof(KButton), new PropertyMetadata());

        public static readonly DependencyProperty CheckedDisableProperty = DependencyProperty.Register(
            "CheckedDisable", typeof(ImageSource), typeof(KButton), new PropertyMetadata());

        /// <summary>
        /// Set as a local value, so it outranks any Cursor setter in a style; only a value set
        /// directly on the instance replaces the hand cursor.
        /// </summary>
        public KButton()
        {
            Cursor = Cursors.Hand;
        }

        /// <summary>
        /// Like the wrappers that follow, this only reads and writes its dependency property. WPF
        /// bindings and styles set the value through the property system without calling the
        /// wrapper, so logic placed here would not run for them.
        /// </summary>
        public Stretch Stretch
        {
            get { return (Stretch)GetValue(StretchProperty); }
            set { SetValue(StretchProperty, value); }
        }

        public bool IsChecked
        {
            get { return (bool)GetValue(IsCheckedProperty); }
            set { SetValue(IsCheckedProperty, value); }
        }

        public ImageSource Normal
        {
            get { return (ImageSource)GetValue(NormalProperty); }
            set { SetValue(NormalProperty, value); }
        }

        public ImageSource Hover
        {
            get { return (ImageSource) GetValue(HoverProperty); }
            set { SetValue(HoverProperty, value); }
        }

        public ImageSource Pressed
        {
            get { return (ImageSource) GetValue(PressedProperty); }
            set { SetValue(PressedProperty, value); }
        }

        public ImageSource Disable
        {
            get { return (ImageSource) GetValue(DisableProperty); }
            set { SetValue(DisableProperty, value); }
        }

        public ImageSource CheckedNormal
        {
            get { return (ImageSource) GetValue(CheckedNormalProperty); }
            set { SetValue(CheckedNormalProperty, value); }
        }

        public ImageSource CheckedHover
        {
            get { return (ImageSource)GetValue(CheckedHoverProperty); }
            set { SetValue(CheckedHoverProperty, value); }
        }

        public ImageSource CheckedPressed
        {
            get { return (ImageSource)GetValue(CheckedPressedProperty); }
            set { SetValue(CheckedPressedProperty, value); }
        }

        public ImageSource CheckedDisable
        {
            get { return (ImageSource)GetValue(CheckedDisableProperty); }
            set { SetValue(CheckedDisableProperty, value); }
        }

    }
}
