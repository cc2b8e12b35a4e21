/*
 * Shows one percussion key's label and, while the key is selected, a border tinted with the colour
 * that getSingerColor returns; SetNumber and SetKey both write that same label.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;

namespace dalroren.components
{
    /// <summary>
    /// The key of one percussion instrument (MIDI channel 10), named by its instrument.
    /// </summary>
    public partial class BeatKey : UserControl, IPianoKey
    {
        /// <summary>
        /// The selection last applied by OnSelectedChange, which lets it skip repeated calls;
        /// starts unselected, matching a border that begins hidden.
        /// </summary>
        private bool m_selected = false;
        public int track;
        /// <summary>
        /// Returned unchanged by GetOriRect; this class never writes it, so whoever creates the key
        /// must set it.
        /// </summary>
        public Rect ori_rect;
        public delegate Color GetSingerColor();
        /// <summary>
        /// Asked for a colour each time the key becomes selected; while it is null, selecting only
        /// shows the border with the background it already has.
        /// </summary>
        public GetSingerColor getSingerColor;

        public BeatKey()
        {
            InitializeComponent();
        }

        public void SetG(string str)
        {
        }

        public void EnableG(bool value)
        {
        }

        public void OnSelectedChange(bool selected)
        {
            // A repeated value returns early, so the brush is not rebuilt on every call.
            if (selected == m_selected)
            {
                return;
            }
            m_selected = selected;
            if (selected && getSingerColor != null)
            {
                // Deselecting does not reset the tint; the border is only hidden, and the next
                // selection replaces the brush.
                border.Background = new SolidColorBrush(getSingerColor());
                border.Background.Opacity = 0.5;
            }
            border.Visibility = selected ? Visibility.Visible : Visibility.Hidden;
        }

        public int GetTrack()
        {
            return track;
        }

        public void SetNumber(string s)
        {
            key.Text = s;
        }

        public void SetKey(string s, bool hover)
        {
            // hover is ignored, so hovering gives the same text as SetNumber.
            key.Text = s;
        }

        public Rect GetOriRect()
        {
            return ori_rect;
        }
    }
}
