/*
 * Renders one lyric cell as a colored user control whose text box holds the lyric, and sends every
 * editing action outward through delegate properties that the host assigns. Menu handlers fetch
 * the cell's LyricItem through getLyricItem and change its beat style, pinyin or velocity. They
 * then report the change through updateStyle, updatePinyin or updateVolume. The context menu is
 * rebuilt each time it opens, based on midi_stlye, the selection count and the current beat style.
 * The selection and conflict flags share SetBackgroud, which sets both overlay elements from the
 * two flags together.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Shapes;


using System.Resources;

namespace dalroren.components
{
    /// <summary>
    /// LyricEdit.xaml 的交互逻辑
    /// </summary>
    public partial class LyricEdit : UserControl
    {
        /// <summary>
        /// Set through SetSelected, which also refreshes the overlay; assigning the field directly
        /// leaves the overlay unchanged.
        /// </summary>
        public bool selected;

        public delegate void UpdateLyric(string lyric);
        public UpdateLyric updateLyric { get; set; }

        public delegate void UpdatePinyin(LyricEdit te,string pinyin);
        public UpdatePinyin updatePinyin { get; set; }

        /// <summary>
        /// The host returns the LyricItem behind a given cell, and every handler that reads or
        /// changes beat data goes through it. Most handlers return early when it is unassigned.
        /// </summary>
        public delegate model.LyricItem GetLyricItem(LyricEdit te);
        public GetLyricItem getLyricItem { get; set; }

        public delegate void UpdateStyle(dalroren.model.LyricItem te);
        public UpdateStyle updateStyle { get; set; }

        /// <summary>
        /// When unassigned, callers treat the selection as a single cell, with a count of 1.
        /// </summary>
        public delegate int GetSelectCount();
        public GetSelectCount getSelectCount { get; set; }

        public delegate void UpdateVolume(byte vol);
        public UpdateVolume updateVolume { get; set; }

        public event EventHandler OnLyricEdit;

        public Color bkColor { get; set; }
        public System.Windows.Media.Brush BorderColor { get; set; }
        /// <summary>
        /// Conflict flag kept alongside selected so that SetBackgroud can apply both flags at once.
        /// </summary>
        bool confilicted;
        /// <summary>
        /// True when the text passed to SetText ended in "\r\n"; GetText appends it back, so the
        /// round trip keeps the line break.
        /// </summary>
        public bool hasWrap;
        /// <summary>
        /// When true, the context menu offers only velocity editing and drops the lyric, pinyin and
        /// style entries.
        /// </summary>
        public bool midi_stlye;

        /// <summary>
        /// Splits a packed 32-bit ARGB value by bytes, with alpha in the top byte and blue in the
        /// lowest; for example, 0x80FF0000 gives alpha 0x80, red 0xFF, and green and blue 0.
        /// </summary>
        public static System.Windows.Media.Color converToColor(uint color)
        {
            byte a = (byte)((color >> 24) & 0xff);
            byte r = (byte)((color >> 16) & 0xff);
            byte g = (byte)((color >> 8) & 0xff);
            byte b = (byte)((color) & 0xff);
            return System.Windows.Media.Color.FromArgb(a, r, g, b);
        }

        /// <summary>
        /// The overlays start hidden and selected starts false, so a new cell shows neither
        /// selection nor conflict until SetSelected or SetConflict runs.
        /// </summary>
        public LyricEdit(uint color, bool midi)
        {
            InitializeComponent();

            selected = false;
            outRangeRect.Visibility = Visibility.Hidden;
            selectedRect.Visibility = Visibility.Hidden;
            confilictCanvas.Visibility = Visibility.Hidden;
            midi_stlye = midi;
            ChangeColor(color);
        }

        /// <summary>
        /// The background takes the exact color, while the border brush is derived in HSL space.
        /// Saturation is scaled to 90 percent and lightness is raised by a fixed step, capped at 1
        /// so a light base color stays in range.
        /// </summary>
        public void ChangeColor(uint color)
        {
            this.bkColor = converToColor(color);
            dalroren.utility.HSLColor hsl = new utility.HSLColor(bkColor);
            hsl._saturation *= 0.9;
            hsl._lightness += 0.34706;
            if (hsl._lightness > 1)
                hsl._lightness = 1;
            BorderColor = new SolidColorBrush(hsl.ToRgb());
            this.Background = new System.Windows.Media.SolidColorBrush(bkColor);
        }

       
        /// <summary>
        /// Marks the item's beat as a breath, lets the host redraw through updateStyle and posts a
        /// usage event. The item is changed in place even when updateStyle is unassigned.
        /// </summary>
        private void AddBreath_Click(object sender, RoutedEventArgs e)
        {
            if (getLyricItem != null)
            {
                dalroren.model.LyricItem item = getLyricItem(this);
                item.m_bi.Style = BeatItem.style.breath;

                if (updateStyle != null)
                    updateStyle(item);
                dalroren.Statistics.StatisticsService.GetInstance().Post(dalroren.Statistics.StatisticsID.InsertBreath, "点击", "插入换气", "音频编辑");
            }
        }

        private void AddRest_Click(object sender, RoutedEventArgs e)
        {
            if (getLyricItem != null)
            {
                dalroren.model.LyricItem item = getLyricItem(this);
                item.m_bi.Style = BeatItem.style.rest;

                if (updateStyle != null)
                    updateStyle(item);

                dalroren.Statistics.StatisticsService.GetInstance().Post(dalroren.Statistics.StatisticsID.InsertRest, "点击", "插入停顿", "音频编辑");

            }
        }

        /// <summary>
        /// Removing a breath and removing a rest both reset the style to none, so either handler
        /// clears whichever style is set.
        /// </summary>
        private void DelBreath_Click(object sender, RoutedEventArgs e)
        {
            if (getLyricItem != null)
            {

                dalroren.model.LyricItem item = getLyricItem(this);
                item.m_bi.Style = BeatItem.style.none;

                if (updateStyle != null)
                    updateStyle(item);
            }
        }

        private void DelRest_Click(object sender, RoutedEventArgs e)
        {
            if (getLyricItem != null)
            {
                dalroren.model.LyricItem item = getLyricItem(this);
                item.m_bi.Style = BeatItem.style.none;

                if (updateStyle != null)
                    updateStyle(item);
            }
        }

        /// <summary>
        /// updateLyric is called with an empty string before the dialog opens. The chosen pinyin is
        /// lowercased, and updatePinyin fires only when the stored pinyin was null or differs from
        /// it under string.Compare, so an unchanged choice causes no callback.
        /// </summary>
        private void Pinyin_Click(object sender, RoutedEventArgs e)
        {
            if (getLyricItem == null)
                return;

            PinyinSelectForm pinyinForm = new PinyinSelectForm();
            pinyinForm.WindowStartupLocation = System.Windows.WindowStartupLocation.CenterOwner;
            pinyinForm.Owner = Application.Current.MainWindow;
            if (updateLyric != null)
                updateLyric("");

            model.LyricItem item = getLyricItem(this);
            pinyinForm.InitData(item.m_bi.Lyric, item.m_bi.Pinyin, item.m_bi.RecommandPinyin);
            if (pinyinForm.ShowDialog() == true)
            {
                string r_pinyin = pinyinForm.textBox.Text.ToLower();
                if (item.m_bi.Pinyin == null || 0 != string.Compare(item.m_bi.Pinyin, r_pinyin))
                {
                    item.m_bi.Pinyin = r_pinyin;

                    if (updatePinyin != null)
                        updatePinyin(this, r_pinyin);
                }
            }
        }


        /// <summary>
        /// Forwards the click to OnLyricEdit subscribers with the menu item as sender; nothing
        /// happens when there are no subscribers.
        /// </summary>
        private void Modify_All_Lyric_Click(object sender, RoutedEventArgs e)
        {
            OnLyricEdit?.Invoke(sender, e);
        }

        private void Volume_Click(object sender, RoutedEventArgs e)
        {
            if (getLyricItem == null)
                return;

            // The dialog starts at the item's own velocity only when getSelectCount reports
            // exactly one cell. With several cells selected, or a count of 0, it starts at 127
            // instead.
            int selectCount=1;
            int vol = 127;
            if (getSelectCount != null)
                selectCount = getSelectCount();

            if (selectCount == 1)
            {
                vol = getLyricItem(this).m_bi.Velocity;
            }


            VolumeSelect vol_form = new VolumeSelect();
            vol_form.WindowStartupLocation = System.Windows.WindowStartupLocation.CenterOwner;
            vol_form.Owner = Application.Current.MainWindow;
            vol_form.InitData(vol);
            if (vol_form.ShowDialog() == true)
            {
                // This cell's label is updated directly, while updateVolume passes the same byte
                // value on to the host.
                UpdateVolumeText((byte)(vol_form.Volume.Value));

                if (updateVolume != null)
                    updateVolume((byte)vol_form.Volume.Value );
            }
        }

        public void SetConflict(bool confilict)
        {
            confilicted = confilict;
            SetBackgroud();
        }

        public void SetSelected(bool select)
        {
            selected = select;
            SetBackgroud();
        }

        /// <summary>
        /// Each overlay follows its own flag, so a cell can show selection and conflict at the same
        /// time.
        /// </summary>
        private void SetBackgroud()
        {

            if (selected)
            {
                selectedRect.Visibility = Visibility.Visible;
            }
            else
            {
                selectedRect.Visibility = Visibility.Hidden;
            }

            if (confilicted)
                confilictCanvas.Visibility = Visibility.Visible;
            else
            {
                confilictCanvas.Visibility = Visibility.Hidden;
            }
        }


        /// <summary>
        /// Each flag adds its menu item when it is missing or removes it when it is present, so
        /// repeated calls with the same flags leave the menu unchanged. Breath entries go to index
        /// 4 and rest entries to index 5, so the menu must already hold at least that many items.
        /// For example, a breath beat passes (false, true, true, false): addBreath is removed,
        /// delBreath goes to 4 and addRest goes to 5.
        /// </summary>
        void UpdateStlyeMenu(bool breath, bool rest, bool dBreath, bool dRest)
        {
            if (breath)
            {
                if (!this.cm.Items.Contains(addBreath))
                {
                    this.cm.Items.Insert(4, addBreath);
                }
            }
            else
            {
                if (this.cm.Items.Contains(addBreath))
                {
                    this.cm.Items.Remove(addBreath);
                }
            }
            if (dBreath)
            {
                if (!this.cm.Items.Contains(delBreath))
                {
                    this.cm.Items.Insert(4, delBreath);
                }
            }
            else
            {
                if (this.cm.Items.Contains(delBreath))
                {
                    this.cm.Items.Remove(delBreath);
                }
            }
            if (rest)
            {
                if (!this.cm.Items.Contains(addRest))
                {
                    this.cm.Items.Insert(5, addRest);
                }
            }
            else
            {
                if (this.cm.Items.Contains(addRest))
                {
                    this.cm.Items.Remove(addRest);
                }
            }

            if (dRest)
            {
                if (!this.cm.Items.Contains(delRest))
                {
                    this.cm.Items.Insert(5, delRest);
                }
            }
            else
            {
                if (this.cm.Items.Contains(delRest))
                {
                    this.cm.Items.Remove(delRest);
                }
            }

        }

        /// <summary>
        /// The menu is reshaped on every open because the selection count and beat style can change
        /// between openings. MIDI cells show only the volume entry at the top. Other cells show
        /// lyric editing at index 0, pinyin at index 1 only when exactly one cell is selected, and
        /// the style entries that match the current beat.
        /// </summary>
        private void userControl_ContextMenuOpening(object sender, ContextMenuEventArgs e)
        {
            int selCount = 1;
            if (getSelectCount != null)
                selCount = getSelectCount();

            if (midi_stlye)//如果是midi风格
            {
                if (cm.Items.Contains(modifyLyricMenu))
                {
                    cm.Items.Remove(modifyLyricMenu);
                }

                if (cm.Items.Contains(modifyPinyinMenu))
                {
                    cm.Items.Remove(modifyPinyinMenu);
                }

                if (!cm.Items.Contains(modifyVolume))
                {
                    cm.Items.Insert(0, modifyVolume);
                }


                UpdateStlyeMenu(false, false, false, false);
            }
            else
            {
                if (!cm.Items.Contains(modifyLyricMenu))
                {
                    cm.Items.Insert(0, modifyLyricMenu);
                }


                if (cm.Items.Contains(modifyVolume))
                {
                    cm.Items.Remove(modifyVolume);
                }
               

                // With one cell selected, the style entries follow the beat. A plain beat offers
                // add breath and add rest, a breath beat offers remove breath and add rest, and a
                // rest beat offers add breath and remove rest.
                if (selCount == 1)
                {
                    if (!cm.Items.Contains(modifyPinyinMenu))
                    {
                        cm.Items.Insert(1, modifyPinyinMenu);
                    }

                    model.LyricItem item = getLyricItem(this);
                    bool breath = item.m_bi.Style == dalroren.BeatItem.style.breath;
                    bool rest = item.m_bi.Style == dalroren.BeatItem.style.rest;
                    UpdateStlyeMenu(!breath, !rest, breath, rest);
                }
                else
                {
                    if (cm.Items.Contains(modifyPinyinMenu))
                    {
                        cm.Items.Remove(modifyPinyinMenu);
                    }
                    UpdateStlyeMenu(false, false, false, false);
                }
            }
        }

        /// <summary>
        /// The tooltip always shows the value, but the label is hidden at 127, so only cells whose
        /// velocity differs from 127 show a number.
        /// </summary>
        public void UpdateVolumeText(byte vol)
        {
            VolumText.Text = vol.ToString();
            border.ToolTip = "力度：" + vol.ToString();

            if (vol == 127) {
                VolumText.Visibility = Visibility.Hidden;
            }
            else{
                VolumText.Visibility = Visibility.Visible;
            }
        }

        /// <summary>
        /// Strips exactly one trailing "\r\n" and records it in hasWrap: "la\r\n" shows "la" with
        /// hasWrap true, while "la\n" is kept as given with hasWrap false. A lone "\r\n" becomes an
        /// empty box with hasWrap true. text must not be null.
        /// </summary>
        public void SetText(string text)
        {
            if ((text.Length > 1) &&
                (text[text.Length - 1] == '\n') &&
                (text[text.Length - 2] == '\r'))
            {
                TextBox.Text = text.Substring(0, text.Length-2);
                hasWrap = true;
            }
            else
            {
                TextBox.Text = text;
                hasWrap = false;
            }
        }

        /// <summary>
        /// Returns the box text with "\r\n" added back when SetText stripped one, so edits in the
        /// box keep the original line ending.
        /// </summary>
        public string GetText()
        {
            string ret = TextBox.Text;
            if(hasWrap)
            ret += "\r\n";
            return ret;
        }
    }


    /// <summary>
    /// Plain holder that pairs a position and size with a Rectangle shape and a LyricEdit
    /// reference; it has no behavior of its own.
    /// </summary>
    public class SelectRect
    {
        public System.Windows.Point pos;
        public System.Windows.Size size;
        public System.Windows.Shapes.Rectangle rect;
        public LyricEdit editer;
    }
}
