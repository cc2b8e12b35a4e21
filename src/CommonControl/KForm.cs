/*
 * Base window of the program's dialogs. Its look (title bar with the close button, content, OK
 * button, rounded back in formBack) comes from the KForm style in Themes/Generic.xaml, which App.xaml merges. The OK
 * button raises OnOkButtonClick and the close button OnCloseButtonClick; a dialog without an OK
 * handler is closed with DialogResult true, one without a close handler is just closed.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Media;

namespace dalroren.CommonControl
{
    /// <summary>
    /// Derived dialogs subscribe OnOkButtonClick or OnCloseButtonClick to replace the default
    /// action. A subscribed handler must itself set DialogResult or call Close if the dialog should
    /// shut.
    /// </summary>
    public class KForm : Window
    {
        /// <summary>
        /// Every derived dialog shares this logger. It is created in KForm's own static
        /// initializer, so it carries KForm's name, not the derived class's.
        /// </summary>
        protected static readonly NLog.Logger Logger = NLog.LogManager.GetCurrentClassLogger();

        /// <summary>
        /// Dialogs that leave OkButtonContent unset keep this default text.
        /// </summary>
        public static readonly DependencyProperty OkButtonContentProperty = DependencyProperty.Register("OkButtonContent",
                                                                                                        typeof(string),
                                                                                                        typeof(KForm),
                                                                                                        new PropertyMetadata("确定"));

        public static readonly DependencyProperty OkButtonEnableProperty = DependencyProperty.Register("OkButtonEnable",
                                                                                                       typeof(bool),
                                                                                                       typeof(KForm),
                                                                                                       new PropertyMetadata(true));

        public static readonly DependencyProperty CloseButtonVisibilityProperty = DependencyProperty.Register("CloseButtonVisibility",
                                                                                                              typeof(Visibility),
                                                                                                              typeof(KForm),
                                                                                                              new PropertyMetadata(Visibility.Visible));

        /// <summary>
        /// The default is Size.Empty, which OnFormSizeChanged ignores, so a dialog that never sets
        /// FormSize keeps the Width and Height it sets itself.
        /// </summary>
        public static readonly DependencyProperty FormSizeProperty = DependencyProperty.Register("FormSize",
                                                                                                 typeof(Size),
                                                                                                 typeof(KForm),
                                                                                                 new PropertyMetadata(Size.Empty, OnFormSizeChanged));

        /// <summary>
        /// The registered name has to equal the wrapper property's name, because XAML and bindings
        /// set the value through the registration and never call the wrapper.
        /// </summary>
        public static readonly DependencyProperty formBackProperty = DependencyProperty.Register("formBack",
                                                                                                 typeof(Brush),
                                                                                                 typeof(KForm),
                                                                                                 new PropertyMetadata(new SolidColorBrush(Color.FromArgb(255, 44, 50, 79))));

        /// <summary>
        /// When this event has a handler, OkButton_Click only raises it and does not set
        /// DialogResult.
        /// </summary>
        public event RoutedEventHandler OnOkButtonClick;

        /// <summary>
        /// When this event has a handler, CloseButton_Click only raises it and does not close the
        /// window.
        /// </summary>
        public event RoutedEventHandler OnCloseButtonClick;

        /// <summary>
        /// These template parts are kept so that OnApplyTemplate can unhook their Click handlers
        /// when the template is applied again.
        /// </summary>
        private ButtonBase ok_button_;
        private ButtonBase close_button_;

        /// <summary>
        /// The metadata override is inherited by derived dialogs, so they too look for the style
        /// keyed by KForm's type instead of their own.
        /// </summary>
        static KForm()
        {
            DefaultStyleKeyProperty.OverrideMetadata(typeof(KForm), new FrameworkPropertyMetadata(typeof(KForm)));
        }

        public KForm()
        {
            // The style is an application resource (App.xaml merges Themes/Generic.xaml), found by
            // KForm's type for every dialog derived from it.
            SetResourceReference(StyleProperty, typeof(KForm));
            // WindowStartupLocation is no dependency property, so no style can set it.
            WindowStartupLocation = WindowStartupLocation.CenterOwner;
        }

        public string OkButtonContent
        {
            get { return (string)GetValue(OkButtonContentProperty); }
            set { SetValue(OkButtonContentProperty, value); }
        }

        public bool OkButtonEnable
        {
            get { return (bool)GetValue(OkButtonEnableProperty); }
            set { SetValue(OkButtonEnableProperty, value); }
        }

        public Visibility CloseButtonVisibility
        {
            get { return (Visibility)GetValue(CloseButtonVisibilityProperty); }
            set { SetValue(CloseButtonVisibilityProperty, value); }
        }

        /// <summary>
        /// 窗口大小，设置后同时改变Width和Height
        /// </summary>
        public Size FormSize
        {
            get { return (Size)GetValue(FormSizeProperty); }
            set { SetValue(FormSizeProperty, value); }
        }

        /// <summary>
        /// 窗口背景
        /// </summary>
        public Brush formBack
        {
            get { return (Brush)GetValue(formBackProperty); }
            set { SetValue(formBackProperty, value); }
        }

        /// <summary>
        /// For example, FormSize = new Size(400, 300) sets Width to 400 and Height to 300. Setting
        /// it back to Size.Empty leaves the current size as it is.
        /// </summary>
        private static void OnFormSizeChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            KForm form = (KForm)d;
            Size size = (Size)e.NewValue;
            if (size.IsEmpty)
            {
                return;
            }
            form.Width = size.Width;
            form.Height = size.Height;
        }

        /// <summary>
        /// A template can be applied more than once. Without removing the handlers from the old
        /// parts first, a click would run OkButton_Click or CloseButton_Click twice. A template
        /// lacking a part simply leaves that button unhooked.
        /// </summary>
        public override void OnApplyTemplate()
        {
            base.OnApplyTemplate();
            if (ok_button_ != null)
            {
                ok_button_.Click -= OkButton_Click;
            }
            if (close_button_ != null)
            {
                close_button_.Click -= CloseButton_Click;
            }
            ok_button_ = GetTemplateChild("PART_OkButton") as ButtonBase;
            close_button_ = GetTemplateChild("PART_CloseButton") as ButtonBase;
            if (ok_button_ != null)
            {
                ok_button_.Click += OkButton_Click;
            }
            if (close_button_ != null)
            {
                close_button_.Click += CloseButton_Click;
            }
            if (GetTemplateChild("PART_TitleBar") is UIElement title_bar)
            {
                title_bar.MouseLeftButtonDown += TitleBar_MouseLeftButtonDown;
            }
        }

        /// <summary>
        /// DragMove throws unless the left mouse button is down, hence the state check before it.
        /// </summary>
        private void TitleBar_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            if (e.ButtonState == MouseButtonState.Pressed)
            {
                DragMove();
            }
        }

        /// <summary>
        /// Setting DialogResult closes a window shown with ShowDialog, which then returns true.
        /// </summary>
        private void OkButton_Click(object sender, RoutedEventArgs e)
        {
            if (OnOkButtonClick != null)
            {
                OnOkButtonClick(this, e);
                return;
            }
            DialogResult = true;
        }

        /// <summary>
        /// Closing without setting DialogResult makes ShowDialog return false.
        /// </summary>
        private void CloseButton_Click(object sender, RoutedEventArgs e)
        {
            if (OnCloseButtonClick != null)
            {
                OnCloseButtonClick(this, e);
                return;
            }
            Close();
        }
    }
}
