/*
 * Draws the vertical bar grid from a DryWetMidi tempo map. It fills the background, then for each
 * time-signature segment steps right one beat at a time and draws a full-height line at every bar
 * start. Segment and beat widths use the same tick-to-pixel formula as TrackTickerBar.
 * ChangeScale, SetTempoMap and SetSourceArea store their inputs and request a redraw.
 */
using Melanchall.DryWetMidi.Core;
using Melanchall.DryWetMidi.Interaction;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using dalroren;

namespace dalroren.components
{
    /// <summary>
    /// TrackTickerView.xaml 的交互逻辑
    /// </summary>
    public partial class TrackTickerView : UserControl
    {
        /// <summary>
        /// 水平方向上的缩放值
        /// </summary>
        public double hori_scaling = 3;
        /// <summary>
        /// 最小编辑长度（像素） 
        /// </summary>
        private const double MinEditWidth = 3; 
        /// <summary>
        /// Only scale_x affects drawing; scale_y is stored by ChangeScale.
        /// </summary>
        private double scale_x = 1;
        private double scale_y = 1;
        private Melanchall.DryWetMidi.Interaction.TempoMap m_tempo_map;
        /// <summary>
        /// 原始工作区宽度
        /// </summary>
        protected double source_width = 0;
        /// <summary>
        /// 原始工作日区高度
        /// </summary>
        protected double source_height = 0;
        /// <summary>
        /// 原始真实显示区域的宽度
        /// </summary>
        protected double source_visual_width = 0;
        /// <summary>
        /// 原始真实显示区域的高度
        /// </summary>
        protected double source_visual_height = 0;
        /// <summary>
        /// 原始工作区水平方向的缩放比例
        /// </summary>
        private double source_scale_x = 1;
        /// <summary>
        /// 原始工作区垂直方向上的缩放比例
        /// </summary>
        private double source_scale_y = 1;
        /// <summary>
        /// Saved by ChangeScale before scale_y changes; OnRender does not read it.
        /// </summary>
        private double last_scale_y = 1;

        public TrackTickerView()
        {
            InitializeComponent();
        }
        /// <summary>
        /// 改变缩放比例
        /// </summary>
        public void ChangeScale(double x, double y)
        {
            // Both factors are stored, but only x changes the drawn grid.
            last_scale_y = scale_y;
            scale_x = x;
            scale_y = y;   
            this.InvalidateVisual();
        }

        public void SetTempoMap( TempoMap tempo_map)
        {
            m_tempo_map = tempo_map;
            this.InvalidateVisual();
        }
        /// <summary>
        /// 设置原始工作区的总览与可视区域
        /// </summary>
        /// <param name="visual_width">可视宽度</param>
        /// <param name="visual_height">可视高度</param>
        public void SetSourceArea( double conent_height, double content_width, double visual_width, double visual_height, double hori_offset, double vert_offset, double source_scale_x, double source_scale_y)
        {
            // Stores the geometry and drops the offsets. OnRender does not read these values, so
            // the call acts as a redraw request.
            this.source_width = content_width;
            this.source_height = conent_height;
            this.source_visual_width = visual_width;
            this.source_visual_height = visual_height;
            this.source_scale_x = source_scale_x;
            this.source_scale_y = source_scale_y;
            this.InvalidateVisual();
        }

        
        protected override void OnRender(DrawingContext drawingContext)
        {
            base.OnRender(drawingContext);
            // With no tempo map, not even the background fill is drawn.
            if(m_tempo_map == null)
            {
                return;
            }
            double target_width = ActualWidth;
            double target_height = ActualHeight;
            var pen = new Pen(new SolidColorBrush(Color.FromArgb(255, 0x97, 0x97, 0x97)), 1);
            var fillBrush = new SolidColorBrush(Color.FromArgb(255, 3, 3, 22));
            var rect = new Rect(0, 0, target_width, target_height);
            // The background is filled first so the grid lines draw on top of it.
            drawingContext.DrawRectangle(fillBrush, null, rect);

            double width = target_width;
            // Running x carried across segments and snapped to each segment's end after its loop.
            double currentWidth = 0;
            List< KeyValuePair < long, Melanchall.DryWetMidi.Interaction.TimeSignature >  > time_signiture_list = m_tempo_map.GetTimeSignatureChanges().ToKeyValueList();
            for(int i = 0; i < time_signiture_list.Count; i++)
            {
                var current_item = time_signiture_list[i];
                //计时
                int cnt = 0;
                //每个节拍的长度，以事件为单位
                int everyBeat = BeatItem.GetBeatLen(current_item.Value.Denominator);
                //设置的拍数是几
                int numberSet = current_item.Value.Numerator;
                //每次绘制一行节拍
                //如果不是到了最后，就把每行的长度设置为两个节拍步长的距离
                if (i < time_signiture_list.Count - 1)
                {
                    var next_item = time_signiture_list[i + 1];
                    //计算这两个节拍步长的距离除以每个节拍包含的分钟刻度长度 计算出有多少节拍
                    long gap = next_item.Key - current_item.Key;
                    //dryMIDI
                    int every_bar_duration = (m_tempo_map.TimeDivision as Melanchall.DryWetMidi.Core.TicksPerQuarterNoteTimeDivision).TicksPerQuarterNote/32;
                    // Same conversion as the ruler: with 480 ticks per quarter note, a 1920-tick
                    // gap at hori_scaling 3 and scale 1 spans 128 px.
                    width = currentWidth + ((gap * 3) / hori_scaling * scale_x) / every_bar_duration;
                }
                else
                {
                    // 直接将宽度设置为长度
                    width = target_width;
                }
                // Reset for every segment, so each segment draws its own first bar line at its
                // start x.
                bool skiped = false;
                while (currentWidth < width)
                {
                    //包含节拍的宽度                    
                    //节拍步长*节拍个数
                    double variableWidth = (everyBeat * 3) / hori_scaling * scale_x;
                    //像素级的时间刻度
                    double nextWidth = currentWidth + variableWidth;
                    //每一line是一个节拍的长度，根据开始点，结束点的设置，然后划线
                    if (cnt % numberSet == 0)
                    {
                        if(!skiped)
                        {
                            // Lines are drawn only at bar starts, one every numberSet beats.
                            drawingContext.DrawLine(pen, new Point(currentWidth, 0), new Point(currentWidth, target_height));
                        }
                        if (skiped)
                        {
                            skiped = false;
                        }
                        // Stops once the bar would cross the segment end, so no line is drawn past
                        // it.
                        if (nextWidth > width)
                        {
                            skiped = true;
                            break;
                        }
                    }
                    cnt++;
                    currentWidth = nextWidth;
                }
                // Snapping to width puts the next segment's first bar line exactly at the change's
                // pixel position, whether the loop broke early or overshot.
                currentWidth = width;
            }
        }
    }
}
