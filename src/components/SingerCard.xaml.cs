/*
 * A selectable singer card. It exposes color, image, title, a data key and checked/playing state
 * as dependency properties so markup can bind to them, and it forwards two interactions to
 * subscribers. The listen button toggles its own checked state and raises OnListen with that state
 * and the card's Data. The inner radio button copies its checked state into IsChecked and raises
 * OnCheckedChanged with Data.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;

namespace dalroren.components
{
    public partial class SingerCard : UserControl
    {
        public static readonly DependencyProperty SingerColorProperty = DependencyProperty.Register("SingerColor", typeof(Color), typeof(SingerCard), new PropertyMetadata());
        public static readonly DependencyProperty SingerImageProperty = DependencyProperty.Register("SingerImage", typeof(ImageSource), typeof(SingerCard), new PropertyMetadata(null));
        public static readonly DependencyProperty TitleProperty = DependencyProperty.Register("Title", typeof(string), typeof(SingerCard), new PropertyMetadata(""));
        public static readonly DependencyProperty DataProperty = DependencyProperty.Register("Data", typeof(string), typeof(SingerCard), new PropertyMetadata(null));
        /// <summary>
        /// Both flags are nullable booleans that default to false. None of this class's handlers
        /// set IsPlaying, so its value comes only from outside the card.
        /// </summary>
        public static readonly DependencyProperty IsCheckedProperty = DependencyProperty.Register("IsChecked", typeof(bool?), typeof(SingerCard), new PropertyMetadata(false));
        public static readonly DependencyProperty IsPlayingProperty = DependencyProperty.Register("IsPlaying", typeof(bool?), typeof(SingerCard), new PropertyMetadata(false));

        public Color SingerColor
        {
            get { return (Color)GetValue(SingerColorProperty); }
            set { SetValue(SingerColorProperty, value); }
        }

        public ImageSource SingerImage
        {
            get { return (ImageSource)GetValue(SingerImageProperty); }
            set { SetValue(SingerImageProperty, value); }
        }

        public string Title
        {
            get { return (string)GetValue(TitleProperty); }
            set { SetValue(TitleProperty, value); }
        }

        public string Data
        {
            get { return (string)GetValue(DataProperty); }
            set { SetValue(DataProperty, value); }
        }

        public bool? IsChecked
        {
            get { return (bool?)GetValue(IsCheckedProperty); }
            set { SetValue(IsCheckedProperty, value); }
        }

        public bool? IsPlaying
        {
            get { return (bool?)GetValue(IsPlayingProperty); }
            set { SetValue(IsPlayingProperty, value); }
        }

        // 试听
        public delegate void OnListenDelegate(object b, bool is_play, string data);
        public event OnListenDelegate OnListen;

        // 选中变化
        public delegate void OnCheckedChangedDelegate(object b, string data);
        public event OnCheckedChangedDelegate OnCheckedChanged;

        public SingerCard()
        {
            InitializeComponent();
        }

        /// <summary>
        /// The button flips its own state before the event fires, so is_play is the state after the
        /// click: a stopped card reports true and a playing one reports false.
        /// </summary>
        private void OnListenClick(object sender, RoutedEventArgs e)
        {
            CommonControl.KButton button = sender as CommonControl.KButton;
            button.IsChecked = !button.IsChecked;
            // With no subscribers the button still toggles; only the notification is skipped.
            if (OnListen != null)
            {
                OnListen(this, button.IsChecked, this.Data);
            }
        }

        private void OnInsideCheckedChanged(object sender, RoutedEventArgs e)
        {
            // The null-conditional yields null when the sender is not a RadioButton, and the
            // nullable IsChecked accepts that. The event fires whatever the new state is, so
            // subscribers read IsChecked to learn the current state.
            IsChecked = (sender as RadioButton)?.IsChecked;
            if (OnCheckedChanged != null)
            {
                OnCheckedChanged(this, Data);
            }
        }
    }
}
