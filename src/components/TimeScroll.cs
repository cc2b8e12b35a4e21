/*
 * The time ruler drawn along the top of the user-help pages: a base line with a short tick on
 * every beat and a long tick with the bar number at the start of every bar, in the colours of
 * the track ticker bar.
 */
using System.Globalization;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;

namespace dalroren.components
{
    public class TimeScroll : Control
    {
        /// <summary>
        /// 每拍的宽度（像素）
        /// </summary>
        private const double BeatWidth = 16;
        /// <summary>
        /// 每小节的拍数
        /// </summary>
        private const int BeatsPerBar = 4;

        protected override void OnRender(DrawingContext drawingContext)
        {
            base.OnRender(drawingContext);
            double width = ActualWidth;
            double height = ActualHeight;
            if (width <= 0 || height <= 0)
            {
                return;
            }
            var fill_brush = new SolidColorBrush(Color.FromArgb(255, 40, 43, 48));
            var line_brush = new SolidColorBrush(Color.FromArgb(255, 0x97, 0x97, 0x97));
            var pen = new Pen(line_brush, 1);
            drawingContext.DrawRectangle(fill_brush, null, new Rect(0, 0, width, height));
            drawingContext.DrawLine(pen, new Point(0, height - 0.5), new Point(width, height - 0.5));

            int beat = 0;
            for (double x = 0.5; x < width; x += BeatWidth, beat++)
            {
                if (beat % BeatsPerBar == 0)
                {
                    drawingContext.DrawLine(pen, new Point(x, 0), new Point(x, height));
                    var text = new FormattedText((beat / BeatsPerBar + 1).ToString(),
                                                 CultureInfo.GetCultureInfo("en-us"),
                                                 FlowDirection.LeftToRight,
                                                 new Typeface("微软雅黑"),
                                                 10,
                                                 line_brush);
                    drawingContext.DrawText(text, new Point(x + 3, 0));
                }
                else
                {
                    drawingContext.DrawLine(pen, new Point(x, height * 2 / 3), new Point(x, height));
                }
            }
        }
    }
}
