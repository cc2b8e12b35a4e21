/*
 * The text box of the program's forms (PublishForm). Its look comes from the KTextBox style in
 * Themes/Generic.xaml: a dark rounded box with white text; it edits Text as any TextBox does.
 */
using System.Windows;
using System.Windows.Controls;

namespace dalroren.CommonControl
{
    public class KTextBox : TextBox
    {
        static KTextBox()
        {
            DefaultStyleKeyProperty.OverrideMetadata(typeof(KTextBox), new FrameworkPropertyMetadata(typeof(KTextBox)));
        }
    }
}
