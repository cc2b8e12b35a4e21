/*
 * Shows a modal message dialog with one, two or three buttons and reports which one the user
 * pressed. The static Show overloads build a dialog, make the application's main window its owner,
 * block in ShowDialog, then read the public result field. The constructor picks which buttons to
 * reveal from the Button value. Each click handler stores its Result before closing, so the field
 * is settled by the time ShowDialog returns.
 */
using dalroren.CommonControl;
using System.Windows;
using System.Windows.Media;

namespace dalroren
{
    /// <summary>
    /// KMessageBox.xaml 的交互逻辑
    /// </summary>
    public partial class KMessageBox : KForm
    {
        public enum Button
        {
            OK,
            YesNo,
            YesNoCancel,
        }
        public enum Result
        {
            Yes,
            No,
            Cancel
        }
        /// <summary>
        /// Registered with a left-to-right default; the CLR wrapper below only forwards to GetValue
        /// and SetValue, so bindings and code see the same stored value.
        /// </summary>
        public static readonly DependencyProperty ButtonFlowDirectionProperty = DependencyProperty.Register("ButtonFlowDirection", typeof(FlowDirection),
            typeof(KForm), new PropertyMetadata(FlowDirection.LeftToRight));

        public FlowDirection ButtonFlowDirection
        {
            get
            {
                return (FlowDirection)GetValue(ButtonFlowDirectionProperty);
            }
            set
            {
                SetValue(ButtonFlowDirectionProperty, value);
            }
        }

        /// <summary>
        /// Starts as Cancel and only the click handlers change it, so a dialog closed any other way
        /// reports Cancel.
        /// </summary>
        public Result result = Result.Cancel;
        public KMessageBox(string str, string title, Button button)
        {
            // Set before InitializeComponent so bindings declared in the markup resolve against
            // this dialog as soon as its elements are created.
            DataContext = this;
            InitializeComponent();

            formBack = new SolidColorBrush(Color.FromArgb(255, 44, 50, 79));
            this.message.Text = str;
            this.Title = title;
            // The no and cancel buttons are made visible only for their matching modes; in OK mode
            // only the yes button's caption is replaced with the single-button label.
            if (button == Button.YesNo)
            {
                noButton.Visibility = Visibility.Visible;
            }
            else if (button == Button.YesNoCancel)
            {
                noButton.Visibility = Visibility.Visible;
                cancelButton.Visibility = Visibility.Visible;
            }
            else
            {
                yesButton.Content = "确定";
            }
        }

        public string YesButtonContent
        {
            get
            {
                return (string)yesButton.Content;
            }
            set
            {
                yesButton.Content = value;
            }
        }

        public string NoButtonContent
        {
            get
            {
                return (string)noButton.Content;
            }
            set
            {
                noButton.Content = value;
            }
        }

        /// <summary>
        /// Always uses the YesNo layout, and the initializer runs after the constructor, so both
        /// custom captions replace the constructor's defaults.
        /// </summary>
        public static Result Show(string str, string title, string yes_content, string no_content)
        {
            KMessageBox dialog = new KMessageBox(str, title, Button.YesNo)
            {
                YesButtonContent = yes_content,
                NoButtonContent = no_content,
                WindowStartupLocation = WindowStartupLocation.CenterOwner,
                Owner = Application.Current.MainWindow,
            };
            // Blocks until a click handler or the window itself closes the dialog; result is read
            // only after that.
            dialog.ShowDialog();
            return dialog.result;
        }
        public static Result Show(string str, string title, Button button)
        {
            KMessageBox dialog = new KMessageBox(str, title, button)
            {
                WindowStartupLocation = WindowStartupLocation.CenterOwner,
                Owner = Application.Current.MainWindow,
            };
            dialog.ShowDialog();
            return dialog.result;
        }
        public static Result Show(string str, string title)
        {
            return Show(str, title, Button.OK);
        }
        /// <summary>
        /// Chains to the OK layout with an empty title.
        /// </summary>
        public static Result Show(string str)
        {
            return Show(str, "");
        }

        private void OnYes(object sender, RoutedEventArgs e)
        {
            result = Result.Yes;
            Close();
        }

        private void OnNo(object sender, RoutedEventArgs e)
        {
            result = Result.No;
            Close();
        }

        private void OnCancel(object sender, RoutedEventArgs e)
        {
            result = Result.Cancel;
            Close();
        }
    }
}
