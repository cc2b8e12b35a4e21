/*
 * A text button with rounded corners. Its look comes from the KRoundButton style in
 * Themes/Generic.xaml, which draws the back with CornerRadius and lightens it on hover and press.
 */
using System.Windows;
using System.Windows.Controls;

namespace dalroren.CommonControl
{
    public class KRoundButton : Button
    {
        public static readonly DependencyProperty CornerRadiusProperty = DependencyProperty.Register("CornerRadius",
                                                                                                     typeof(CornerRadius),
                                                                                                     typeof(KRoundButton),
                                                                                                     new PropertyMetadata(new CornerRadius(14)));

        static KRoundButton()
        {
            DefaultStyleKeyProperty.OverrideMetadata(typeof(KRoundButton), new FrameworkPropertyMetadata(typeof(KRoundButton)));
        }

        public CornerRadius CornerRadius
        {
            get { return (CornerRadius)GetValue(CornerRadiusProperty); }
            set { SetValue(CornerRadiusProperty, value); }
        }
    }
}
