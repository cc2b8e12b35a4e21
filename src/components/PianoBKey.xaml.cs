/*
 * Black key of the chromatic keyboard: when selected it shows a highlight in the singer's color,
 * and its label (g_number) is either always shown (SetNumber) or shown only while selected (SetKey
 * with hover). Piano creates it, fills track, ori_rect and getSingerColor, and drives it through
 * IPianoKey.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;

namespace dalroren.components
{
    /// <summary>
    /// PianoBKey.xaml 的交互逻辑
    /// </summary>
    public partial class PianoBKey : UserControl, IPianoKey
    {
        /// <summary>
        /// Last state applied; repeated requests are ignored, so the brush is rebuilt only on a
        /// change.
        /// </summary>
        private bool m_selected = false;
        /// <summary>
        /// True after SetKey with hover; the label then follows the highlight.
        /// </summary>
        private bool m_hover_display = false;
        public int track;
        public Rect ori_rect;
        public delegate Color GetSingerColor();
        public GetSingerColor getSingerColor;

        public PianoBKey()
        {
            InitializeComponent();
        }

        private void UserControl_Loaded(object sender, RoutedEventArgs e)
        {

        }


        public void SetG(string str)
        {

        }

        public void EnableG(bool value)
        {

        }

        /// <summary>
        /// The border brush is rebuilt on each selection, so it takes the color current at that
        /// moment, at 0.6 opacity.
        /// </summary>
        public void OnSelectedChange(bool selected)
        {
            if(selected == m_selected)
            {
                return;
            }
            m_selected = selected;
            if (selected)
            {

                if (getSingerColor != null)
                {
                    Color c = getSingerColor();
                    border.Background = new SolidColorBrush(c);
                    border.Background.Opacity = 0.6;
                }
                border.Visibility = System.Windows.Visibility.Visible;
                if (m_hover_display)
                {
                    g_number.Visibility = System.Windows.Visibility.Visible;
                }
            }
            else
            {
                border.Visibility = System.Windows.Visibility.Hidden;
                if (m_hover_display)
                {
                    g_number.Visibility = System.Windows.Visibility.Hidden;
                }
            }
        }

        public int GetTrack()
        {
            return track;
        }

        /// <summary>
        /// A fixed label: stays visible whatever the selection state.
        /// </summary>
        public void SetNumber(string s)
        {
            g_number.Text = s;
            m_hover_display = false;
            g_number.Visibility = System.Windows.Visibility.Visible;
        }

        /// <summary>
        /// With hover the label starts hidden and appears only while the key is selected.
        /// </summary>
        public void SetKey(string s, bool hover)
        {
            g_number.Text = s;
            m_hover_display = hover;
            if (hover)
            {
                g_number.Visibility = System.Windows.Visibility.Hidden;
            }
            else
            {
                g_number.Visibility = System.Windows.Visibility.Visible;
            }
        }

        public Rect GetOriRect()
        {
            return ori_rect;
        }
    }
}
