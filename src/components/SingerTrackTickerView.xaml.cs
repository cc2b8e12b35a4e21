/*
 * Draws a track's thumbnail strip and lets the user move a highlight rectangle (ThumbnailRect)
 * across it. When a lyric list is set, each lyric's source rectangle is scaled into the strip and
 * drawn, but only where it overlaps a render window that SetRenderRect keeps at 1.5 times the
 * viewport width. Without lyrics, Singer and MIDI tracks show a centred caption instead. Pressing
 * the left button on the thumbnail sets is_draging and start_pt, OnMouseMove consumes them, and
 * button-up clears them. Dragging and double-clicking both raise OnThumbnailMove with the
 * thumbnail's new position.
 */
using System;
using System.Collections.Generic;
 
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;

using Jacobi.Vst.Core;
using dalroren.model;
using dalroren.glob;
using NAudio.Midi;

namespace dalroren.components
{
    /// <summary>
    /// SingerTrackTickerView.xaml 的交互逻辑
    /// </summary>
    public partial class SingerTrackTickerView : TrackViewBaseControl
    {

        //歌词模式歌词
        private SortedList<long, LyricItem> lyric_list;

        /// <summary>
        /// Registered without metadata, so the default is 0 until a value is set.
        /// </summary>
        public static readonly DependencyProperty ThumbnailWidthProperty =
            DependencyProperty.Register("ThumbnailWidth", typeof(Double), typeof(SingerTrackTickerView));

        public static readonly DependencyProperty ThumbnailHeightProperty =
            DependencyProperty.Register("ThumbnailHeight", typeof(Double), typeof(SingerTrackTickerView));

        /// <summary>
        /// Set by ChangeColor and used by OnRender as the lyric fill, the lyric outline pen and the
        /// caption brush.
        /// </summary>
        public static DependencyProperty ThumbnailColorPropery =
            DependencyProperty.Register("ThumbnailColor", typeof(Color), typeof(SingerTrackTickerView));

        public  Double ThumbnailWidth
        {
            get { return (Double)GetValue(ThumbnailWidthProperty); }
            set
            {
                SetValue(ThumbnailWidthProperty, value);
            }
        }

        public Double ThumbnailHeight
        {
            get { return (Double)GetValue(ThumbnailHeightProperty); }
            set
            {
                SetValue(ThumbnailHeightProperty, value);
            }
        }

        public Color ThumbnailColor
        {
            get { return (Color)GetValue(ThumbnailColorPropery); }
            set
            {
                SetValue(ThumbnailColorPropery, value);
            }
        }

        /// <summary>
        /// Raised after a drag step or a double-click with the thumbnail's new Canvas position and
        /// its Width/Height, not its ActualWidth/ActualHeight.
        /// </summary>
        public event EventHandler<Rect> OnThumbnailMove;

        /// <summary>
        /// True from a left-button press on the thumbnail until the button is released; OnMouseMove
        /// moves the thumbnail only while it is set.
        /// </summary>
        private bool is_draging;

        private bool actived = true;

        /// <summary>
        /// Window in control coordinates that lyric rectangles must intersect to be drawn; it stays
        /// a zero-size rect at the origin until SetRenderRect changes it, so lyrics cannot appear
        /// in full before that call.
        /// </summary>
        private Rect renderRect;

        private const double default_hori_scaling = 2d;

        /// <summary>
        /// Last pointer position in control coordinates; each move applies only the delta since
        /// this point and then overwrites it.
        /// </summary>
        private Point start_pt;

        public SingerTrackTickerView()
        {
            this.InitializeComponent();

            this.TrackSelector.ScaleView = default_hori_scaling;

            //添加播放指针
            dalroren.SelectorController.GetInstence().AddSelector(this.TrackSelector);

            this.is_draging = false;

            MouseLeftButtonDown += OnMouseLeftButtonDown;
            MouseLeftButtonUp += OnMouseLeftButtonUp;
        }

        public override void ChangeScale(double x, double y)
        {
            base.ChangeScale(x, y);
            // Forwards the horizontal zoom so the selector stays aligned with the rescaled
            // content.
            this.TrackSelector.SetScaleX(x);
        }

        public override void SetSourceArea(double conent_height, double content_width,
            double visual_width, double visual_height, double hori_offset, double vert_offset,
            double _source_scale_x, double _source_scale_y)
        {
            base.SetSourceArea(conent_height, content_width, visual_width, visual_height, hori_offset, vert_offset,
                _source_scale_x, _source_scale_y);
            // OnRender reads scaling values such as source_height and scale_x, so the strip is
            // redrawn after the source area changes.
            InvalidateVisual();
        }

        public void LyricChange(SortedList<long, LyricItem> list)
        {
            // Keeps the caller's list by reference, so later edits to it show at the next render;
            // a null or empty list brings back the caption drawing.
            this.lyric_list = list;
            InvalidateVisual();
        }

        public override void ChangeColor(uint color)
        {
            this.ThumbnailColor = converToColor(color);
            // The fill passes a factor of 0.1 to alphaEvaluator and the stroke passes 0.4; Active
            // later switches the stroke between 0.6 and 0.4.
            this.ThumbnailRect.Fill =
                new SolidColorBrush(converToColor(alphaEvaluator(0.1f, color)));
            this.ThumbnailRect.Stroke = new SolidColorBrush(converToColor(alphaEvaluator(0.4f, color)));

            this.TrackSelector.UpdateSelectorColor(converToColor(color));
            this.InvalidateVisual();
            base.ChangeColor(color);
        }

        public void Active(bool active)
        {
            this.actived = active;
            // Builds the stroke from combind_color rather than ThumbnailColor, so it follows
            // whatever colour the base control holds.
            this.ThumbnailRect.Stroke = new SolidColorBrush(converToColor(alphaEvaluator(active ? 0.6f : 0.4f, combind_color)));
            this.InvalidateVisual();
        }

        protected override void OnRender(DrawingContext drawingContext)
        {
            base.OnRender(drawingContext);
            Rect rect = new Rect(0, 0,
                               ActualWidth, ActualHeight);

            // The background is painted first so the lyrics and caption drawn afterwards sit on
            // top of it.
            drawingContext.DrawRectangle(Background, null, rect);

            Pen pen = new Pen(new SolidColorBrush(ThumbnailColor), 1);

            // Maps source vertical coordinates into a 64-unit band: with source_height 640 the
            // factor is 0.1, so a lyric at Top 320 is drawn at y = 32 * scale_y.
            double scale_h = 64.0 / source_height;

            //如果是原唱音轨且显示歌词内容
            if(lyric_list != null && lyric_list.Count > 0)
            {
                foreach (KeyValuePair<long, LyricItem> kpv in lyric_list)
                {
                    // Horizontal mapping divides by hori_scaling and then multiplies by scale_x:
                    // Left 800, hori_scaling 2, scale_x 0.5 gives x = 200.
                    double x = ((kpv.Value.ori_rect.Left / hori_scaling) * scale_x);
                    double y = (kpv.Value.ori_rect.Top * scale_h) * scale_y;
                    double width = (kpv.Value.ori_rect.Width / hori_scaling) * scale_x;
                    double height = (kpv.Value.ori_rect.Height * scale_h) * scale_y;
                    Rect r = new Rect(x, y, width, height);
                    // Lyrics outside the render window are skipped, which limits drawing to the
                    // area near the viewport.
                    if (r.IntersectsWith(renderRect))
                    {
                        drawingContext.DrawRectangle(new SolidColorBrush(ThumbnailColor), pen, r);
                    }
                }
            }
            else if (Track_Type == TrackType.Singer || Track_Type == TrackType.MIDI)
            {
                if(GridModel == null || MusicScoreFile == null)
                {
                    // Leaves the strip showing only the background when there is no model or score
                    // file.
                    return;
                }

                SortedList<string, SingerItem> list = GridModel.GetSingerList();
                string str = "双击编辑";
                // A Singer track without an entry in the singer list keeps the bare caption with
                // no quoted suffix.
                if(list.ContainsKey(TrackID) && Track_Type == TrackType.Singer)
                {
                    SingerItem item = list[TrackID];
                    str += '\"' + item.display_name + '\"';
                }
                else if(Track_Type == TrackType.MIDI)
                {
                    if(MusicScoreFile.IsPercussionMIDITrack(TrackID))
                    {
                        str += "\"打击乐\"";
                    }
                    else
                    {
                        str += "\"MIDI\"";
                    }
                }
                // Centres the 14-unit text vertically: ActualHeight 40 gives y = 13.
                double y = (ActualHeight - 14) / 2.0;
                var formattedText = new FormattedText(str,
                            System.Globalization.CultureInfo.GetCultureInfo("en-us"),
                            FlowDirection.LeftToRight,
                            new Typeface("微软雅黑"),
                            14,
                            new SolidColorBrush(ThumbnailColor));
                drawingContext.DrawText(formattedText, new Point(16, y));
            }
        }

        /// <summary>
        /// A drag starts only when the event's sender is ThumbnailRect; capturing the mouse on it
        /// keeps move and up events arriving after the pointer leaves it.
        /// </summary>
        void OnMouseLeftButtonDown(object sender, MouseEventArgs e)
        {
            if (sender == this.ThumbnailRect)
            {
                this.is_draging = true;
                this.start_pt = e.GetPosition(this);
                e.Handled = true;
                (sender as UIElement)?.CaptureMouse();
            }
            else
            {
                this.is_draging = false;
            }
        }

        void OnMouseLeftButtonUp(object sender, MouseEventArgs e)
        {
            // Resets the anchor so a stale position cannot shift the next drag.
            this.start_pt = new Point();
            if (this.is_draging)
            {
                this.is_draging = false;
                (sender as UIElement)?.ReleaseMouseCapture();
            }
            // Released unconditionally because OnMouseMove re-captures the thumbnail on every
            // step, even when the sender is not the thumbnail.
            ThumbnailRect.ReleaseMouseCapture();

        }

        void OnMouseMove(object sender, MouseEventArgs e)
        {
            if (is_draging)
            {
                this.ThumbnailRect.CaptureMouse();
                Point pt = e.GetPosition(this);
                double x = Canvas.GetLeft(ThumbnailRect);
                double y = Canvas.GetTop(ThumbnailRect);

                // Canvas.GetLeft/GetTop return NaN when no position has been set, so an unplaced
                // thumbnail is treated as being at the origin.
                if (Double.IsNaN(x))
                {
                    x = 0;
                }

                if (Double.IsNaN(y))
                {
                    y = 0;
                }

                x += pt.X - this.start_pt.X;
                y += pt.Y - this.start_pt.Y;
                
                if (x < 0)
                {
                    x = 0;
                }

                if(y < 0)
                {
                    y = 0;
                }

                // The right limit is the scaled source width, not ActualWidth: source_width 4000,
                // hori_scaling 2 and source_scale_x 1 give 2000. This clamp runs after the zero
                // clamp, so x can become negative when the thumbnail is wider than that limit.
                if(x + ThumbnailRect.ActualWidth > (source_width/hori_scaling/source_scale_x))
                {
                    x = (source_width/hori_scaling/source_scale_x) - ThumbnailRect.ActualWidth;
                }

                if(y + ThumbnailRect.ActualHeight > ActualHeight)
                {
                    y = ActualHeight - ThumbnailRect.ActualHeight;
                }

                Canvas.SetLeft(ThumbnailRect, x);
                Canvas.SetTop(ThumbnailRect, y);

                // Advancing the anchor makes each move incremental rather than measured from the
                // press point.
                this.start_pt = pt;

                if(OnThumbnailMove != null)
                {
                    OnThumbnailMove(this, new Rect(x, y, ThumbnailRect.Width, ThumbnailRect.Height));
                }

            }
        }

        protected override void OnMouseDoubleClick(MouseButtonEventArgs e)
        {
            base.OnMouseDoubleClick(e);

            if(e.LeftButton == MouseButtonState.Pressed)
            {
                Point pt = e.GetPosition(this);
                // Ignored while the thumbnail holds mouse capture, so a double-click during a drag
                // does not jump the thumbnail.
                if(this.ThumbnailRect.IsMouseCaptured)
                {
                    return;
                }

                // Centres the thumbnail on the click: a click at x 300 with Width 100 gives x =
                // 250 before clamping.
                double x = pt.X - ThumbnailRect.Width / 2;
                double y = pt.Y - ThumbnailRect.Height / 2;

                if(x < 0)
                {
                    x = 0;
                }

                if(y < 0)
                {
                    y = 0;
                }

                // Unlike dragging, a double-click is clamped to the control's ActualWidth.
                if(x + ThumbnailRect.Width > this.ActualWidth)
                {
                    x = this.ActualWidth - ThumbnailRect.Width;
                }

                if (y + ThumbnailRect.Height > this.ActualHeight)
                {
                    y = this.ActualHeight - ThumbnailRect.Height;
                }

                Canvas.SetLeft(ThumbnailRect, x);
                Canvas.SetTop(ThumbnailRect, y);

                if (OnThumbnailMove != null)
                {
                    OnThumbnailMove(this, new Rect(x, y, ThumbnailRect.Width, ThumbnailRect.Height));
                }
            }
        }

        //设置渲染区域范围
        public void SetRenderRect(Rect rect)
        {
            // The window is 1.5 times the viewport width and is rebuilt at the viewport's left
            // edge whenever that width changes; otherwise it is moved only when the viewport comes
            // within a quarter of its width of either window edge.
            bool bRander = false;
            double _render_x = rect.Left;
            double _render_wid = rect.Width * 1.5;
            double _render_height = rect.Height;
            if(renderRect.Width != _render_wid)
            {
                bRander = true;
            }
            if(!bRander)
            {
                _render_height = renderRect.Height;
                _render_x = renderRect.Left;
                // Near the left edge the window starts a quarter viewport before it, clamped to 0:
                // viewport Left 300 and width 400 give x = 200.
                if(rect.Left < (renderRect.Left + (rect.Width / 4)))
                {
                    _render_x = rect.Left - (rect.Width/ 4);
                    if(_render_x < 0)
                    {
                        _render_x = 0;
                    }
                }
                else if(rect.Right > (renderRect.Right - rect.Width / 4))
                {
                    // Near the right edge the window ends a quarter viewport past it: a window at
                    // 0 with width 600, and a viewport from 550 to 950 (width 400), give right =
                    // 1050 and x = 450, which covers 550 to 950.
                    double _render_right = rect.Right + (rect.Width / 4);
                    if(_render_right > ActualWidth)
                    {
                        _render_right = ActualWidth;
                    }
                    _render_x = _render_right - renderRect.Width;
                }
                if(_render_x != renderRect.Left)
                {
                    bRander = true;
                }
            }
            // Redraws only when the window actually changes, not on every scroll step.
            if(bRander)
            {
                renderRect = new Rect(_render_x, 0, _render_wid, _render_height);
                InvalidateVisual();
            }
        }
    }
}
