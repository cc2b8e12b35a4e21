/*
 * Builds one PhonemeEdit overlay per lyric note on the canvas and lets the user drag its left and
 * right handles to change the note's PreTime and PostTime. Init clears the canvas and calls
 * InitLyric for each item. InitLyric converts the stored millisecond offsets to x positions
 * through the model's time mapping and lays the overlay out with SetPhoneEdit. A drag runs
 * MouseDown, which finds the overlay and fixes the allowed x range, then MouseMove, which clamps
 * and relays out, then MouseUp, which turns positions back into times in UpdatePhoneme. The drag
 * flags, the selected overlay and the clamp bounds are fields shared by both handles, so one drag
 * is tracked at a time.
 */
using Melanchall.DryWetMidi.Interaction;
using System;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Ink;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Shapes;
using System.Windows.Threading;

namespace dalroren.components
{
    /// <summary>
    /// MusicGridPhoneme.xaml 的交互逻辑
    /// </summary>
    public partial class MusicGridPhoneme : UserControl
    {
        /// <summary>
        /// pre_drag and post_drag mark a drag of the left or right handle; each is set in its
        /// MouseDown, cleared in its MouseUp, and gates its MouseMove.
        /// </summary>
        bool pre_drag = false;
        bool post_drag = false;
        /// <summary>
        /// Overlay being dragged; it is found in MouseDown by walking up the visual tree and
        /// cleared on MouseUp after its times are saved.
        /// </summary>
        PhonemeEdit select_edit = null;
        /// <summary>
        /// Canvas x bounds that MouseMove clamps the pointer to, computed at MouseDown; for the
        /// left handle they are control-left positions, already shifted by prePhone.X1.
        /// </summary>
        double min_select = 0;
        double max_select = 0;

        public model.MusicGridModel model { get; set; }

        public MusicGridPhoneme()
        {
            InitializeComponent();
        }

        void InitLyric(model.LyricItem li)
        {
            // 长音不用初始化
            if (li.m_bi.Lyric.Length > 0 && li.m_bi.Lyric[0] == '-')
            {
                // The empty overlay is never wired or put on the canvas, but GetMinPre and
                // GetMaxPost pass it to the model to step past this note.
                if (li.phoneme == null)
                {
                    li.phoneme = new PhonemeEdit();
                }
                return;
            }

            // 只初始化一次
            var phoneme = li.phoneme;
            // The overlay lives on the item, so handlers are attached only when it is created and
            // later Init calls do not subscribe twice.
            if (li.phoneme == null)
            {
                li.phoneme = new PhonemeEdit();
                phoneme = li.phoneme;
                phoneme.postPhonePoint.MouseEnter += PostPhonePoint_MouseEnter;
                phoneme.postPhonePoint.MouseLeave += PostPhonePoint_MouseLeave;
                phoneme.postPhonePoint.MouseDown += PostPhonePoint_MouseDown;
                phoneme.postPhonePoint.MouseMove += PostPhonePoint_MouseMove;
                phoneme.postPhonePoint.MouseUp += PostPhonePoint_MouseUp;

                phoneme.prePhonePoint.MouseEnter += PrePhonePoint_MouseEnter;
                phoneme.prePhonePoint.MouseLeave += PrePhonePoint_MouseLeave;
                phoneme.prePhonePoint.MouseDown += PrePhonePoint_MouseDown;
                phoneme.prePhonePoint.MouseMove += PrePhonePoint_MouseMove;
                phoneme.prePhonePoint.MouseUp += PrePhonePoint_MouseUp;
            }

            double left_phoneme = 0;
            // x of the note rect's left edge, round-tripped through the time mapping with no
            // offset.
            double mid_phoneme = GetTimeOffsetX(li.current_rect.Left, 0);
            double post_phoneme = 0;

            double x = model.GetTimeX(li.m_bi.StartTick);
            // Note start time plus PreTime in ms, clamped at zero: start 1000 with PreTime -80
            // gives 920, start 50 with PreTime -80 gives 0.
            double prePhoneme_time = model.GetLocateTime(x).TotalMilliseconds + li.m_bi.PreTime;
            if (prePhoneme_time < 0)
            {
                prePhoneme_time = 0;
            }
            // The cast applies before the multiply, so the time is cut to whole milliseconds and
            // then given to MetricTimeSpan as microseconds.
            var time_to_phonemes = new MetricTimeSpan((long)prePhoneme_time * 1000);
            // Subtracting prePhone.X1 places the control so that its left line, not its own edge,
            // sits at the pre-phoneme x.
            left_phoneme = model.GetXPos(time_to_phonemes) - phoneme.prePhone.X1;

            long nextNoteStart = li.m_bi.StartTick + li.m_bi.Duration;
            double nextx = model.GetTimeX(nextNoteStart);
            // The post point is the time at the note's end tick plus PostTime, with no clamping.
            double nextPostPhonmeTime = model.GetLocateTime(nextx).TotalMilliseconds + li.m_bi.PostTime;
            var time_to_postPhonemes = new MetricTimeSpan((long)nextPostPhonmeTime * 1000);
            post_phoneme = model.GetXPos(time_to_postPhonemes);

            // After the left edge, values are relative to the control: width reaches the right end
            // of the note rect, mid is the note start and post is the post point.
            SetPhoneEdit(phoneme, left_phoneme, mid_phoneme - left_phoneme + li.current_rect.Width, mid_phoneme - left_phoneme, post_phoneme - left_phoneme);

            // The control reaches 22 px above and below the note rect; the lines stop 4 px short
            // of its bottom, where the right handle sits.
            Canvas.SetTop(phoneme, li.current_rect.Top - 22);
            phoneme.Height = li.current_rect.Height + 44;
            phoneme.body.Height = phoneme.Height - 28;
            phoneme.prePhone.Y2 = phoneme.Height - 4;
            phoneme.midPhone.Y2 = phoneme.Height - 4;
            phoneme.postPhone.Y2 = phoneme.Height - 4;
            Canvas.SetTop(phoneme.postPhonePoint, phoneme.Height - 4);
            // Init clears the canvas first, so adding the reused overlay again does not duplicate
            // it.
            canvas.Children.Add(phoneme);
        }

        /// <summary>
        /// Converts x to time, adds offset_time ms, truncates to whole ms and converts back; GetMin
        /// and GetMax methods use ±25 here as the minimum gap.
        /// </summary>
        double GetTimeOffsetX(double x, double offset_time)
        {
            var locate_time = model.GetLocateTime(x);
            var time = new MetricTimeSpan((long)(locate_time.TotalMilliseconds + offset_time) * 1000);
            return model.GetXPos(time);
        }

        /// <summary>
        /// left is a canvas x, mid and post are relative to it. Width is at least post so the right
        /// line stays inside: width 60 with post 75 gives 75. The body is 4 px narrower and the
        /// right handle is set 4 px left of the post line.
        /// </summary>
        void SetPhoneEdit(PhonemeEdit pe, double left, double width, double mid, double post)
        {
            Canvas.SetLeft(pe, left);
            pe.Width = Math.Max(width, post);
            pe.body.Width = pe.Width - 4;
            pe.midPhone.X1 = mid;
            pe.midPhone.X2 = mid;
            pe.postPhone.X1 = post;
            pe.postPhone.X2 = post;
            Canvas.SetLeft(pe.postPhonePoint, post - 4);
        }

        void UpdatePhoneme(PhonemeEdit pe)
        {
            var li = model.m_tes.GetItemByPhoneme(pe);
            if (li == null)
            {
                return;
            }

            // 计算时间偏移
            double new_left = Canvas.GetLeft(pe) + Canvas.GetLeft(pe.body);
            double pre_time = model.GetLocateTime(new_left).TotalMilliseconds;

            double note_left = model.GetTimeX(li.m_bi.StartTick);
            double note_time = model.GetLocateTime(note_left).TotalMilliseconds;

            li.m_bi.PreTime = Math.Round(pre_time - note_time, 2);

            // PostTime is measured from the note end, taken as the note start x plus the rect
            // width.
            double post_left = Canvas.GetLeft(pe) + pe.postPhone.X1;
            double post_time = model.GetLocateTime(post_left).TotalMilliseconds;

            note_time = model.GetLocateTime(note_left + li.current_rect.Width).TotalMilliseconds;

            li.m_bi.PostTime = Math.Round(post_time - note_time, 2);

            model.UpdateLyriceItem(li);
        }

        /// <summary>
        /// Ending the drag stores the positions as times before the selection is cleared.
        /// </summary>
        private void PrePhonePoint_MouseUp(object sender, MouseButtonEventArgs e)
        {
            if (select_edit != null)
            {
                UpdatePhoneme(select_edit);
            }

            pre_drag = false;
            (sender as UIElement)?.ReleaseMouseCapture();
            select_edit = null;
        }

        private void PrePhonePoint_MouseMove(object sender, MouseEventArgs e)
        {
            if (!pre_drag || select_edit == null)
            {
                return;
            }

            var pos = e.GetPosition(canvas);
            if(pos.X < min_select)
            {
                pos.X = min_select;
            }
            if(pos.X > max_select)
            {
                pos.X = max_select;
            }

            // The clamped pointer x becomes the new control left; width grows by the distance
            // moved so the right edge stays, and mid and post shift so they keep their canvas x:
            // left 100, mid 30, post 80 dragged to 90 gives mid 40, post 90.
            double mid = pos.X;
            double width = Canvas.GetLeft(select_edit) + select_edit.Width - mid;
            double left = Canvas.GetLeft(select_edit) - mid + select_edit.midPhone.X1;
            double right = Canvas.GetLeft(select_edit) - mid + select_edit.postPhone.X1;
            SetPhoneEdit(select_edit, mid, width, left, right);
        }

        /// <summary>
        /// Capture keeps move and up events on this handle while the pointer leaves it; if no
        /// PhonemeEdit encloses the sender the drag is cancelled.
        /// </summary>
        private void PrePhonePoint_MouseDown(object sender, MouseButtonEventArgs e)
        {
            pre_drag = true;
            (sender as UIElement)?.CaptureMouse();

            // 选中的编辑对象
            DependencyObject parent = VisualTreeHelper.GetParent(sender as Ellipse);
            for (; parent != null; parent = VisualTreeHelper.GetParent(parent))
            {
                if (parent is PhonemeEdit)
                {
                    break;
                }
            }
            if (parent == null)
            {
                pre_drag = false;
                return;
            }
            select_edit = parent as PhonemeEdit;
            // The bounds are fixed for the whole drag from the neighbours' positions at press
            // time.
            min_select = GetMinPre(select_edit);
            max_select = GetMaxPre(select_edit);
        }

        private void PostPhonePoint_MouseUp(object sender, MouseButtonEventArgs e)
        {
            if(select_edit != null)
            {
                UpdatePhoneme(select_edit);
            }
            
            post_drag = false;
            (sender as UIElement)?.ReleaseMouseCapture();
            select_edit = null;
        }

        private void PostPhonePoint_MouseMove(object sender, MouseEventArgs e)
        {
            if (!post_drag || select_edit == null)
            {
                return;
            }

            var pos = e.GetPosition(canvas);
            if (pos.X < min_select)
            {
                pos.X = min_select;
            }
            if (pos.X > max_select)
            {
                pos.X = max_select;
            }

            double left = Canvas.GetLeft(select_edit);
            double width = select_edit.Width;
            double mid = select_edit.midPhone.X1;
            // Only the post line moves, relative to the unchanged left; the control widens when
            // the line passes its right edge but never shrinks.
            double right = pos.X - left;

            // 中间点可以无限大
            if(right > width)
            {
                width = right;
            }

            SetPhoneEdit(select_edit, left, width, mid, right);
        }

        private void PostPhonePoint_MouseDown(object sender, MouseButtonEventArgs e)
        {
            post_drag = true;
            (sender as UIElement)?.CaptureMouse();

            // 选中的编辑对象
            DependencyObject parent = VisualTreeHelper.GetParent(sender as Ellipse);
            for (; parent != null; parent = VisualTreeHelper.GetParent(parent))
            {
                if (parent is PhonemeEdit)
                {
                    break;
                }
            }
            if (parent == null)
            {
                post_drag = false;
                return;
            }
            select_edit = parent as PhonemeEdit;
            // For the right handle the bounds are plain canvas x of the post line.
            min_select = GetMinPost(select_edit);
            max_select = GetMaxPost(select_edit);
        }

        /// <summary>
        /// The resize cursor shows while over either handle and reverts to the arrow on leave.
        /// </summary>
        private void PrePhonePoint_MouseLeave(object sender, MouseEventArgs e)
        {
            this.Cursor = Cursors.Arrow;
        }

        private void PostPhonePoint_MouseLeave(object sender, MouseEventArgs e)
        {
            this.Cursor = Cursors.Arrow;
        }

        private void PrePhonePoint_MouseEnter(object sender, MouseEventArgs e)
        {
            this.Cursor = Cursors.SizeWE;
        }

        private void PostPhonePoint_MouseEnter(object sender, MouseEventArgs e)
        {
            this.Cursor = Cursors.SizeWE;
        }

        /// <summary>
        /// Rebuilds every overlay from the model; nothing happens without a model, and a null list
        /// leaves the canvas empty.
        /// </summary>
        public void Init()
        {
            if(model == null)
            {
                return;
            }
            // 先获取所有需要初始化的音符
            var li_list = model.GetLyricItemList();

            canvas.Children.Clear();

            if(li_list == null)
            {
                return;
            }

            // 初始化
            for (int i = 0; i < li_list.Count; ++i)
            {
                var li = li_list.Values[i];
                InitLyric(li);
            }
        }

        /// <summary>
        /// Lowest control left: 25 ms after the post line of the nearest earlier note whose lyric
        /// does not start with '-', minus prePhone.X1; 0 when there is none.
        /// </summary>
        double GetMinPre(PhonemeEdit pe)
        {
            // 上一个数据
            var prev_li = model.m_tes.GetLastByPhoneme(pe);
            // 如果存在长音则继续往前
            while (prev_li != null && prev_li.m_bi.Lyric.Length > 0 && prev_li.m_bi.Lyric[0] == '-')
            {
                prev_li = model.m_tes.GetLastByPhoneme(prev_li.phoneme);
            }

            if (prev_li == null)
            {
                return 0;
            }

            double prev_post = Canvas.GetLeft(prev_li.phoneme) + prev_li.phoneme.postPhone.X1;
            return GetTimeOffsetX(prev_post, 25) - pe.prePhone.X1;
        }

        double GetMaxPre(PhonemeEdit pe)
        {
            // Highest control left: 25 ms before the mid line, so the pre line cannot reach the
            // note start.
            double mid = pe.midPhone.X1 + Canvas.GetLeft(pe);
            // 当前相位的后移-毫秒数
            return GetTimeOffsetX(mid, -25) - pe.prePhone.X1;
        }

        double GetMinPost(PhonemeEdit pe)
        {
            // 当前相位的后移+毫秒数
            double mid = pe.midPhone.X1 + Canvas.GetLeft(pe);
            // The post line must stay at least 25 ms after the mid line.
            return GetTimeOffsetX(mid, 25);
        }

        double GetMaxPost(PhonemeEdit pe)
        {
            // 默认的最大值
            double now_post = pe.Width + Canvas.GetLeft(pe);
            // 数据块
            var next_li = model.m_tes.GetNextByPhoneme(pe);
            // 如果存在长音则继续往后
            while (next_li != null && next_li.m_bi.Lyric.Length > 0 && next_li.m_bi.Lyric[0] == '-')
            {
                now_post = next_li.current_rect.Width + next_li.current_rect.Left;
                next_li = model.m_tes.GetNextByPhoneme(next_li.phoneme);
            }

            if(next_li != null)
            {
                now_post = Math.Min(now_post, Canvas.GetLeft(next_li.phoneme) + next_li.phoneme.prePhone.X1);
            }

            // 当前相位的后移-毫秒数
            return GetTimeOffsetX(now_post, -25);
        }
    }
}
