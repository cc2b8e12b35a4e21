/*
 * Dialog for picking a singer from six fixed SingerCard controls. The constructor wires each
 * card's listen and checked events to shared handlers, sets the initial selection, then fills each
 * card's title and image from SingerList and checks the card whose Data matches SelectedName.
 * Checking a card updates SelectedName, and the OK button posts the choice to statistics and sets
 * DialogResult to true. Listening plays a sample audio file through one AudioPlayback created on
 * first use and disposed when the window closes.
 */
using dalroren.CommonControl;
using dalroren.components;
using dalroren.Player;
using dalroren.Statistics;
using NLog;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Documents;
using System.Windows.Input;
using System.Windows.Shapes;

namespace dalroren
{
    /// <summary>
    /// SingerSelectForm.xaml 的交互逻辑
    /// </summary>
    public partial class SingerSelectForm : KForm
    {
        private AudioPlayback Player;

        private static readonly new Logger Logger = LogManager.GetCurrentClassLogger();

        /// <summary>
        /// The default value is the same name CheckSinger falls back to for an empty string.
        /// </summary>
        public static readonly DependencyProperty SelectedNameProperty = DependencyProperty.Register(
           "SelectedName", typeof(string), typeof(SingerSelectForm), new PropertyMetadata("ycysinger"));

        public string SelectedName
        {
            get { return (string)GetValue(SelectedNameProperty); }
            set { SetValue(SelectedNameProperty, value); }
        }

        public static readonly DependencyProperty MySingerProperty = DependencyProperty.Register(
           "MySinger", typeof(string), typeof(SingerSelectForm), new PropertyMetadata());

        public string MySinger
        {
            get { return (string)GetValue(MySingerProperty); }
            set { SetValue(MySingerProperty, value); }
        }

        /// <summary>
        /// name is the singer to preselect; CheckSinger runs before the card loop so each IsChecked
        /// comparison sees the final SelectedName.
        /// </summary>
        public SingerSelectForm(string name)
        {
            InitializeComponent();
            MySinger = "我的虚拟歌手";

            shan.OnListen += OnListen;
            shan.OnCheckedChanged += OnCheckedChanged;
            singer_cart_list.Add(shan);

            yangai.OnListen += OnListen;
            yangai.OnCheckedChanged += OnCheckedChanged;
            singer_cart_list.Add(yangai);

            zsy.OnListen += OnListen;
            zsy.OnCheckedChanged += OnCheckedChanged;
            singer_cart_list.Add(zsy);

            yw.OnListen += OnListen;
            yw.OnCheckedChanged += OnCheckedChanged;
            singer_cart_list.Add(yw);

            xsy.OnListen += OnListen;
            xsy.OnCheckedChanged += OnCheckedChanged;
            singer_cart_list.Add(xsy);

            mj.OnListen += OnListen;
            mj.OnCheckedChanged += OnCheckedChanged;
            singer_cart_list.Add(mj);

            CheckSinger(name);
            foreach (var card in singer_cart_list)
            {
                // The result of GetSinger is used directly, so each card's Data must be a name
                // SingerList knows.
                var singer = SingerList.Get().GetSinger(card.Data);
                card.Title = singer.DisplayName;
                card.SingerImage = StringToImageSource.LoadImage(singer.image);
                card.IsChecked = card.Data == SelectedName;
            }
        }

        private void Button_Click(object sender, RoutedEventArgs e)
        {
            var singer = SingerList.Get().GetSinger(SelectedName);
            var dat = new Dictionary<string, string>();
            dat["ivar1"] = singer.Name;
            dat["svar2"] = singer.DisplayName;
            StatisticsService.GetInstance().Post(StatisticsID.SingerSelectFormOK, "点击", "选择歌手", null, dat);

            // Setting DialogResult on a window shown with ShowDialog closes it and makes
            // ShowDialog return true.
            DialogResult = true;
        }

        private void Listen(string path)
        {
            if (Player == null)
            {
                Player = new AudioPlayback();
            }
            // The sample path is resolved under a Resources folder beside the running executable;
            // when no mixer is returned, the player is left as it was.
            var mixer = MixerFile.CreateMixerFile(System.IO.Path.Combine(System.IO.Path.GetDirectoryName(Process.GetCurrentProcess().MainModule.FileName), "Resources", path), true);
            if (mixer == null)
            {
                return;
            }
            Player.Load(mixer);
            Player.Play();
        }

        /// <summary>
        /// Disposes and clears the player so its resources are released with the window and a later
        /// Listen would create a new one.
        /// </summary>
        private void Window_Closing(object sender, System.ComponentModel.CancelEventArgs e)
        {
            if (Player != null)
            {
                Player.Dispose();
                Player = null;
            }
        }
        private List<SingerCard> singer_cart_list = new List<SingerCard>();

        /// <summary>
        /// When a card starts playing, IsPlaying is cleared on every other card so only one shows
        /// the playing state; the sample file name is the card's Data plus .mp3.
        /// </summary>
        private void OnListen(object b, bool is_play, string data)
        {
            if (is_play == false)
            {
                Player.Stop();
            }
            else
            {
                foreach (var bts in singer_cart_list)
                {
                    if (bts != b)
                    {
                        bts.IsPlaying = false;
                    }
                }
                Listen(data + ".mp3");
            }
        }

        /// <summary>
        /// Only a card becoming checked changes the selection; an uncheck event is ignored, so
        /// SelectedName keeps the last checked card.
        /// </summary>
        private void OnCheckedChanged(object b, string data)
        {
            if (b is SingerCard card && card.IsChecked == true)
            {
                CheckSinger(data);
            }
        }

        /// <summary>
        /// Only the empty string falls back to the default; a null name is stored as null.
        /// </summary>
        private void CheckSinger(string data)
        {
            SelectedName = data;
            if (SelectedName == "")
            {
                SelectedName = "ycysinger";
            }
        }

        private void OnMouseEnterAI(object sender, MouseEventArgs e)
        {
            aipopup.IsOpen = true;
        }
        private void OnMouseLeaveAI(object sender, MouseEventArgs e)
        {
            aipopup.IsOpen = false;
        }
    }
}
