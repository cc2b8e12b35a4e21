/*
 * Records notes from a MIDI input device as blocks on a canvas while the shared playback
 * controller plays, then turns them into beat items on the model's source file. Play events turn
 * recording on and pause or stop turn it off. NoteOn places a block at the note's time and pitch,
 * NoteMove and NoteOff stretch held blocks, and Save or cancel empties the canvas. SetModel must
 * be called first, since recording and saving do nothing while the model is null.
 */
using Melanchall.DryWetMidi.Interaction;
using System;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Shapes;

namespace dalroren.components
{
    /// <summary>
    /// Interaction logic for MusicGridMidiInput.xaml
    /// </summary>
    public partial class MusicGridMidiInput : UserControl
    {
        /// <summary>
        /// Every block recorded since the last save or cancel; Save converts these and cancel
        /// discards them.
        /// </summary>
        private List<Rectangle> keyList = new List<Rectangle>();

        /// <summary>
        /// Blocks whose key is still held, keyed by tone, so NoteMove can stretch them and NoteOff
        /// can find the one to finish.
        /// </summary>
        private SortedList<int, Rectangle> downKeyList = new SortedList<int, Rectangle>();

        private model.MusicGridModel model;

        private bool recording = false;
        private double pos = 0;
        private double btn_left;
        private double btn_top;

        public MusicGridMidiInput()
        {
            InitializeComponent();

            // The handlers attach to the singleton controller, so this control's recording state
            // follows the shared transport.
            Player.PlaybackControl.Get().MIDIInputEventReceived += OnMediaInputEventReceived;
            Player.PlaybackControl.Get().OnPlay += MusicGridMidiInput_OnPlay;
            Player.PlaybackControl.Get().OnPause += MusicGridMidiInput_OnPause;
            Player.PlaybackControl.Get().OnStop += MusicGridMidiInput_OnStop;
        }

        private void MusicGridMidiInput_OnStop(object sender, EventArgs e)
        {
            Stop();
        }

        private void MusicGridMidiInput_OnPause(object sender, EventArgs e)
        {
            Stop();
        }

        private void MusicGridMidiInput_OnPlay(object sender, EventArgs e)
        {
            Start();
        }

        public void SetModel(model.MusicGridModel m)
        {
            model = m;
        }

        public void Start()
        {
            recording = true;
        }

        public void Stop()
        {
            recording = false;
        }

        /// <summary>
        /// Converts each block from canvas pixels to ticks: undo the zoom, round to two decimals,
        /// divide by the cell width, multiply by times_of_128. With scale_x_ 2, left 80,
        /// MinEditWidth 10 and times_of_128 30, the unscaled left is 40, pos_x is 4 and StartTick
        /// is 120.
        /// </summary>
        public void Save()
        {
            if (model == null || model.music_source_file == null)
            {
                return;
            }

            List<BeatItem> items = new List<BeatItem>();
            foreach (var el in keyList)
            {
                BeatItem bi = model.music_source_file.CreateBeatItem();

                //得到在栅格上的坐标
                Rect rect = new Rect(Canvas.GetLeft(el), Canvas.GetTop(el), el.Width, el.Height);
                rect.Scale(1 / model.scale_x_, 1 / model.scale_y_);

                Rect rect2 = new Rect(
                     Math.Round(rect.Left, 2),
                     Math.Round(rect.Top, 2),
                     Math.Round(rect.Width, 2),
                     Math.Round(rect.Height, 2)
                );

                double pos_x = rect2.Left / model.MinEditWidth;
                //属性：音轨
                bi.Track = model.MaxKeys - (int)(rect2.Top / model.MinEditHeight);
                double width = rect2.Width / model.MinEditWidth;
                //属性：开始点
                bi.StartTick = (long)Math.Round(pos_x * model.times_of_128);
                //属性：时长
                bi.Duration = (int)Math.Round(width * model.times_of_128);

                //增加到列表
                items.Add(bi);

                //从当前画布删除
                midiInputCanvas.Children.Remove(el);
            }

            // The blocks are already off the canvas; emptying the list keeps the next Save from
            // converting them again.
            keyList.Clear();

            // An empty recording adds nothing; items go to the singer currently selected in the
            // model.
            if (items.Count > 0)
            {
                model.music_source_file.AddBeatItems(model.m_tes.select_singer, items);
            }
        }

        /// <summary>
        /// The time is truncated to whole milliseconds before being turned into microseconds for
        /// MetricTimeSpan.
        /// </summary>
        public void NoteOn(int tone, TimeSpan t)
        {
            if (!recording || model == null)
            {
                return;
            }

            // A repeated press without a release drops the old entry so the Add below meets no
            // duplicate key, which SortedList rejects; the old block stays in keyList at its
            // current width.
            if (downKeyList.ContainsKey(tone))
            {
                downKeyList.Remove(tone);
            }

            //生成一个音符块
            Rectangle el = new Rectangle();

            SolidColorBrush back = new SolidColorBrush(LyricEdit.converToColor(model.GetSelectedSinger().color));
            el.Fill = back;

            double x = pos;
            MetricTimeSpan span = new MetricTimeSpan((long)t.TotalMilliseconds * 1000);
            x = model.GetXPos(span);

            double y = model.GetYPos(tone);

            el.Width = 1;
            el.Height = model.m_editHeight;
            Canvas.SetLeft(el, x);
            Canvas.SetTop(el, y);

            keyList.Add(el);
            downKeyList.Add(tone, el);
            midiInputCanvas.Children.Add(el);
        }

        /// <summary>
        /// Each held block's right edge is pulled to the playhead x while its left edge stays put.
        /// </summary>
        public void NoteMove(double x)
        {
            pos = x;

            if (!recording || model == null)
            {
                return;
            }

            //刷新所有按下的块
            foreach (var el in downKeyList)
            {
                el.Value.Width = x - Canvas.GetLeft(el.Value);
            }
        }

        /// <summary>
        /// A release for a tone with no held block only reaches the Remove, which does nothing for
        /// a missing key.
        /// </summary>
        public void NoteOff(int tone, TimeSpan t)
        {
            if (!recording || model == null)
            {
                return;
            }

            double x = pos;
            MetricTimeSpan span = new MetricTimeSpan((long)t.TotalMilliseconds * 1000);
            x = model.GetXPos(span);

            if (downKeyList.ContainsKey(tone))
            {
                downKeyList[tone].Width = x - Canvas.GetLeft(downKeyList[tone]);
            }

            //其他什么也不用做
            downKeyList.Remove(tone);
        }

        private void Toggle_Checked(object sender, RoutedEventArgs e)
        {
            Start();

            Player.PlaybackControl.Get().IsMidiInputMode = true;
            Player.PlaybackControl.Get().Play();
        }

        private void btOK_Click(object sender, RoutedEventArgs e)
        {
            Save();
            Visibility = Visibility.Hidden;
        }

        /// <summary>
        /// Discards the recording without touching the model.
        /// </summary>
        private void btCancle_Click(object sender, RoutedEventArgs e)
        {
            foreach (var el in keyList)
            {
                midiInputCanvas.Children.Remove(el);
            }

            keyList.Clear();
            downKeyList.Clear();
          
            Visibility = Visibility.Hidden;
        }

        private void Toggle_Unchecked(object sender, RoutedEventArgs e)
        {
            //停止播放
            Player.PlaybackControl.Get().Stop();
            Player.PlaybackControl.Get().IsMidiInputMode = false;

            Stop();
        }

        /// <summary>
        /// The event's Track is used as the tone and Tick as the time.
        /// </summary>
        private void OnMediaInputEventReceived(object sender, Player.MIDIInputEvent e)
        {
            if (e.On)
            {
                NoteOn(e.Track, e.Tick);
            }
            else
            {
                NoteOff(e.Track, e.Tick);
            }
        }

        /// <summary>
        /// Places the toggle and both buttons at fixed offsets from the render rectangle's top-left
        /// corner.
        /// </summary>
        private void MoveBtn()
        {
            double left = this.btn_left;
            double top = this.btn_top;
            Canvas.SetLeft(Toggle, left + 10);
            Canvas.SetTop(Toggle, top + 10);
            Canvas.SetLeft(btOK, left + 65);
            Canvas.SetTop(btOK, top + 25);
            Canvas.SetLeft(btCancle, left + 90);
            Canvas.SetTop(btCancle, top + 25);
        }

        public void SetRenderRect(Rect rect)
        {
            this.btn_left = rect.Left;
            this.btn_top = rect.Top;
            MoveBtn();
        }
    }
}
