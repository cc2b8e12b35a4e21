/*
 * White key of the chromatic keyboard, also used for each scale-degree row: it highlights in the
 * singer's color when selected and carries a note label (key) that is either fixed or shown only
 * while selected. A second text, g_number, holds the octave name and stays hidden until
 * EnableG(true). Piano sets track, ori_rect and getSingerColor and drives the key through
 * IPianoKey.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;

namespace dalroren.components
{
    /// <summary>
    /// PianoKey.xaml 的交互逻辑
    /// </summary>
    public partial class PianoKey : UserControl, IPianoKey
    {
        /// <summary>
        /// Last state applied; a request matching it is ignored.
        /// </summary>
        private bool m_selected = false;
        /// <summary>
        /// True after SetKey with hover; the key label then shows only while selected.
        /// </summary>
        private bool m_hover_display = false;
        public int track;
        public Rect ori_rect;
        public delegate Color GetSingerColor();
        public GetSingerColor getSingerColor;

        public PianoKey()
        {
            InitializeComponent();
            // The octave name starts hidden; Piano enables it only on C keys.
            g_number.Visibility = System.Windows.Visibility.Hidden;
        }

        public void SetG(string str)
        {
            g_number.Text = str;
        }

        public void EnableG(bool value)
        {
            if (value)
            {
                g_number.Visibility = System.Windows.Visibility.Visible;
            }
            else
            {
                g_number.Visibility = System.Windows.Visibility.Hidden;
            }
        }

        /// <summary>
        /// Selection rebuilds the border brush from the current singer color at 0.5 opacity and
        /// shows it; with hover labels, the key text follows the highlight.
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
                    border.Background.Opacity = 0.5;
                }
                border.Visibility = System.Windows.Visibility.Visible;
                if (m_hover_display)
                {
                    key.Visibility = System.Windows.Visibility.Visible;
                }
            }
            else
            {
                border.Visibility = System.Windows.Visibility.Hidden;
                if (m_hover_display)
                {
                    key.Visibility = System.Windows.Visibility.Hidden;
                }
            }
        }

        public int GetTrack()
        {
            return track;
        }

        /// <summary>
        /// A fixed label, always visible; also ends any hover mode set by SetKey.
        /// </summary>
        public void SetNumber(string s)
        {
            key.Text = s;
            m_hover_display = false;
            key.Visibility = System.Windows.Visibility.Visible;
        }

        /// <summary>
        /// With hover the label starts hidden and appears only while selected.
        /// </summary>
        public void SetKey(string s, bool hover)
        {
            key.Text = s;
            m_hover_display = hover;
            if (hover)
            {
                key.Visibility = System.Windows.Visibility.Hidden;
            }
            else
            {
                key.Visibility = System.Windows.Visibility.Visible;
            }
        }

        public Rect GetOriRect()
        {
            return ori_rect;
        }
    }

    
}
