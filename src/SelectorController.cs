/*
 * Keeps a set of playhead selectors, one per view, moving in step with each other and with
 * playback. Dragging any selector snaps it to the nearest grid line in its own scale and moves
 * every selector to that line. Playback events instead place the selectors at the time that
 * GridModel converts to an X position. Positions pass between views through an unscaled "original"
 * coordinate, using each selector's ScaleView and scale-X. The last non-scale-view selector added
 * is the main one: its position defines the current time, and OnSelectorChanged reports that time
 * after drags and after start, progress and stop events.
 */
using dalroren.ActHelper;
using dalroren.Base;
using dalroren.components;
using dalroren.Player;
using Melanchall.DryWetMidi.Interaction;
using System;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;

using dalroren.model;

namespace dalroren
{
    internal class SelectorController
    {
        /// <summary>
        /// The single shared instance, created on the first GetInstence call; only then does the
        /// constructor subscribe to PlaybackControl.
        /// </summary>
        private static SelectorController controller_ = null;
        /// <summary>
        /// The selector whose position is turned into time by CurrentTimeSpan, SetPos and
        /// UpdatePosByTimeSpan; it is the last non-scale-view selector passed to AddSelector.
        /// </summary>
        private PlaySelector main_selector_ = null;
        /// <summary>
        /// True between a mouse-down and a mouse-up on a selector; one flag is shared by all
        /// selectors, so a move repositions them only while a drag is active.
        /// </summary>
        private bool is_moving_ = false;

        public MusicGridModel GridModel { get; set; }

        private double min_width_ = 2;         // 格子最小宽度
        private int denominator_ = 4;           // 分母值
        /// <summary>
        /// Starts at 64 and is recomputed only when SetDenominator or SetMinEditWidth is called.
        /// </summary>
        private double edit_width_ = 64;        // 实际格子宽度 一拍大小对应编辑区的宽度
        /// <summary>
        /// Holds every registered selector, the main one included; each position update walks this
        /// list so all views land on the same line.
        /// </summary>
        private List<PlaySelector> selectors_ = new List<PlaySelector>();

        /// <summary>
        /// Raised after a drag and on playback start, repeat, progress and stop, but not on finish.
        /// </summary>
        public event EventHandler<TimeSpan> OnSelectorChanged;

        public static SelectorController GetInstence()
        {
            if (controller_ == null)
            {
                controller_ = new SelectorController();
            }

            return controller_;
        }

        /// <summary>
        /// Both start and repeat-start go to OnStart, so a repeat re-places the selectors exactly
        /// as a fresh start does.
        /// </summary>
        SelectorController()
        {
            PlaybackControl.Get().OnStart += OnStart;
            PlaybackControl.Get().OnRepeatStarted += OnStart;
            PlaybackControl.Get().OnStop += OnStop;
            PlaybackControl.Get().OnProgressUpdate += OnPlaybackProgressUpdate;
            PlaybackControl.Get().OnFinish += OnFinish;
            PlaybackControl.Get().OnPlayingChanged += OnPlayingChanged;
        }

        /// <summary>
        /// Returns zero until both GridModel and a main selector are set.
        /// </summary>
        public TimeSpan CurrentTimeSpan()
        {
            if (GridModel == null || main_selector_ == null)
            {
                return TimeSpan.Zero;
            }

            return GridModel.GetLocateTime(main_selector_.X);
        }

        public void AddSelector(PlaySelector selector)
        {
            selectors_.Add(selector);
            selector.MouseDown += OnMouseDown;
            selector.MouseMove += OnMouseMove;
            selector.MouseUp += OnMouseUp;

            // Scale-view selectors only follow the others; any other selector becomes the main one
            // and replaces an earlier main selector.
            if (!selector.IsScaleView())
            {
                main_selector_ = selector;
            }
        }

        public void SetDenominator(int denominator)
        {
            denominator_ = denominator;
            UpdateEditWidth();
        }

        public void SetMinEditWidth(double width)
        {
            min_width_ = width;
            UpdateEditWidth();
        }

        public void SetPos(PlaySelector source, double x)
        {
            int cout = PosToNearestLineCount(x, source.ScaleView, source.GetScaleX());
            foreach (PlaySelector selector in selectors_)
            {
                selector.SetPos(LineToPos(cout, selector.ScaleView, selector.GetScaleX()));
            }

            // The time comes from the snapped line in the main selector's scale, not from the raw
            // x, so the reported time matches where the selectors land.
            double pos = LineToPos(cout, main_selector_.ScaleView, main_selector_.GetScaleX());
            TimeSpan time = GridModel.GetLocateTime(pos);
            OnSelectorChanged?.Invoke(this, time);
        }

        private void UpdateEditWidth()
        {
            // Both setters call this, so the grid width always follows the latest denominator and
            // minimum width.
            edit_width_ = BeatItem.GetBeatLen(denominator_) * min_width_;
        }

        /// <summary>
        /// Starts a drag only when the event source is exactly a PlaySelector; capturing the mouse
        /// keeps move and up events coming to that selector even after the pointer leaves it.
        /// </summary>
        private void OnMouseDown(object sender, MouseButtonEventArgs e)
        {
            if (e.Source.GetType() == typeof(PlaySelector))
            {
                PlaySelector selector = (PlaySelector)e.Source;
                if (selector != null)
                {
                    is_moving_ = true;
                    selector.CaptureMouse();
                    e.Handled = true;
                }
            }
        }

        private void OnMouseMove(object sender, MouseEventArgs e)
        {
            if (e.Source != null && e.Source.GetType() == typeof(PlaySelector) && is_moving_)
            {
                PlaySelector selector = (PlaySelector)e.Source;
                if (selector != null && selector.Parent.GetType() == typeof(Canvas))
                {
                    Canvas canvas = (Canvas)selector.Parent;

                    Point pos = e.GetPosition(canvas);
                    // Under mouse capture the pointer can go left of the canvas; clamping X to 0
                    // keeps the line index from going negative.
                    SetPos(selector, pos.X >= 0 ? pos.X : 0);

                    e.Handled = true;
                }
            }
        }

        /// <summary>
        /// Ends the drag and releases the capture taken in OnMouseDown.
        /// </summary>
        private void OnMouseUp(object sender, MouseButtonEventArgs e)
        {
            if (e.OriginalSource.GetType() == typeof(PlaySelector))
            {
                PlaySelector selector = (PlaySelector)e.Source;
                if (selector != null)
                {
                    is_moving_ = false;
                    selector.ReleaseMouseCapture();
                    e.Handled = true;
                }
            }
        }

        /// <summary>
        /// 将原始充满整个画布的坐标转为实际画布坐标
        /// </summary>
        private double OriginalPosToSeletorPos(double org_x, double scale_view, double scale_x)
        {
            // Inverse of SeletorPosToOriginalPos. Example: original 200 with scale-X 0.5 and
            // ScaleView 2 gives 200*0.5/2 = 50.
            return org_x * scale_x / scale_view;
        }

        /// <summary>
        /// 将实际画布坐标转换为原始充满整个画布的坐标
        /// </summary>
        private double SeletorPosToOriginalPos(double x, double scale_view, double scale_x)
        {
            // Example: 50 with scale-X 0.5 and ScaleView 2 gives 50*2/0.5 = 200.
            return x * scale_view / scale_x;
        }

        /// <summary>
        /// 获取线数转换为位置
        /// </summary>
        private double LineToPos(int count, double scale_view, double scale_x)
        {
            // The line index times the grid width gives the original position, which is then
            // scaled the same way as in OriginalPosToSeletorPos.
            return edit_width_ * count * scale_x / scale_view;
        }

        /// <summary>
        /// 将位置转换为最近格子线的线数
        /// </summary>
        private int PosToNearestLineCount(double x, double scale_view, double scale_x)
        {
            return (int)Math.Round(x * scale_view / (edit_width_ * scale_x), 0, MidpointRounding.AwayFromZero);
        }

        private void ChangeTrackSelectorVisible(bool is_playing)
        {
            foreach (PlaySelector selector in selectors_)
            {
                // Only track-view selectors change: they are visible while playing and Hidden,
                // which keeps their layout space, when stopped; selectors whose IsVisible already
                // matches are left alone.
                if (selector.Type == PlaySelector.SelectorType.TRACK_VIEW && 
                    is_playing != selector.IsVisible)
                {
                    selector.Visibility = is_playing ? Visibility.Visible : Visibility.Hidden;
                }
            }
        }

        private void OnStop(object sender, EventArgs e)
        {
            // Moves the selectors to the last play position without grid snapping and raises
            // OnSelectorChanged.
            UpdatePosByTimeSpan(PlaybackControl.Get().LastPlayPosition);
        }

        private void OnFinish(object sender, EventArgs e)
        {
            // Unlike stop, finish snaps the last play position to the nearest grid line in the
            // main selector's scale and raises no OnSelectorChanged.
            double pos = GridModel.GetXPos(PlaybackControl.Get().LastPlayPosition);
            int count = PosToNearestLineCount(pos, main_selector_.ScaleView, main_selector_.GetScaleX());

            foreach (PlaySelector selector in selectors_)
            {
                selector.SetPos(LineToPos(count, selector.ScaleView, selector.GetScaleX()));
            }
        }

        private void OnPlayingChanged(object sender, bool is_playing)
        {
            ChangeTrackSelectorVisible(is_playing);
        }

        private void OnStart(object sender, TimeSpan time)
        {
            UpdatePosByTimeSpan(time);
        }

        private void OnPlaybackProgressUpdate(object sender, TimeSpan time)
        {
            UpdatePosByTimeSpan(time);
        }

        /// <summary>
        /// Reports the time first. It then maps the time to an X in the main selector's scale, back
        /// to the original coordinate, and into each selector's scale, without snapping.
        /// </summary>
        private void UpdatePosByTimeSpan(TimeSpan time)
        {
            OnSelectorChanged?.Invoke(this, time);

            double x = GridModel.GetXPos(time);
            double org_x = SeletorPosToOriginalPos(x, main_selector_.ScaleView, main_selector_.GetScaleX());
            foreach (PlaySelector selector in selectors_)
            {
                selector.SetPos(OriginalPosToSeletorPos(org_x, selector.ScaleView, selector.GetScaleX()));
            }
        }
    }
}
