/*
 * A small wait window that is centered on and owned by the main window and shows a Tips message
 * bound through DataContext. Its cancel button sets DialogResult to false, which closes the window
 * when it was opened with ShowDialog; WPF throws InvalidOperationException if it was opened with
 * Show.
 */
using System.Windows;

namespace dalroren.components
{
    public partial class Loading : Window
    {
        public static readonly DependencyProperty TipsProperty = DependencyProperty.Register("Tips", typeof(string), typeof(Loading), 
            new PropertyMetadata("请稍候...", new PropertyChangedCallback(OnValueChanged)));

        public string Tips
        {
            get
            {
                return (string)GetValue(TipsProperty);
            }
            set
            {
                SetValue(TipsProperty, value);
            }
        }

        public Loading(string tips)
        {
            // Tips and DataContext are set before InitializeComponent, so the bindings it creates
            // read the value straight away.
            Tips = tips;
            this.DataContext = this;

            InitializeComponent();
            this.WindowStartupLocation = WindowStartupLocation.CenterOwner;
            // CenterOwner needs an Owner, so the application's main window is used.
            this.Owner = Application.Current.MainWindow;
        }

        public void UpdateTips(string tips)
        {
            this.Tips = tips;
            // Asks for a redraw after the new text is set, so the window shows the updated
            // message.
            this.InvalidateVisual();
        }

        private void CancelClick(object sender, RoutedEventArgs e)
        {
            this.DialogResult = false;
        }

        private static void OnValueChanged(DependencyObject dpobj, DependencyPropertyChangedEventArgs e)
        {

        }
    }
}
