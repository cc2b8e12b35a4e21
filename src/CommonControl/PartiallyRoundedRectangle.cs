/*
 * A rectangle whose corners each have their own radius (CornerRadius), so that only some of them
 * need be rounded. It is drawn with the Fill and Stroke of any Shape, at its Width and Height.
 */
using System;
using System.Windows;
using System.Windows.Media;
using System.Windows.Shapes;

namespace dalroren.CommonControl
{
    public class PartiallyRoundedRectangle : Shape
    {
        /// <summary>
        /// AffectsRender makes a change of CornerRadius redraw the shape.
        /// </summary>
        public static readonly DependencyProperty CornerRadiusProperty = DependencyProperty.Register("CornerRadius",
                                                                                                     typeof(CornerRadius),
                                                                                                     typeof(PartiallyRoundedRectangle),
                                                                                                     new FrameworkPropertyMetadata(new CornerRadius(4),
                                                                                                                                   FrameworkPropertyMetadataOptions.AffectsRender));

        public CornerRadius CornerRadius
        {
            get { return (CornerRadius)GetValue(CornerRadiusProperty); }
            set { SetValue(CornerRadiusProperty, value); }
        }

        /// <summary>
        /// The desired size is the explicit Width and Height, with 0 for either one left unset,
        /// whatever the constraint offers.
        /// </summary>
        protected override Size MeasureOverride(Size constraint)
        {
            double w = double.IsNaN(Width) ? 0 : Width;
            double h = double.IsNaN(Height) ? 0 : Height;
            return new Size(w, h);
        }

        /// <summary>
        /// The geometry is built from ActualWidth and ActualHeight, so it follows the arranged
        /// size. It is rebuilt on every read.
        /// </summary>
        protected override Geometry DefiningGeometry
        {
            get
            {
                double w = ActualWidth;
                double h = ActualHeight;
                if (w <= 0 || h <= 0)
                {
                    return Geometry.Empty;
                }
                // Each radius is capped at half the shorter side so the two arcs on one edge
                // cannot overlap. For example, at 100×20 with a radius of 14, half is 10, so the
                // radius becomes 10.
                double half = Math.Min(w, h) / 2;
                double tl = Math.Min(CornerRadius.TopLeft, half);
                double tr = Math.Min(CornerRadius.TopRight, half);
                double br = Math.Min(CornerRadius.BottomRight, half);
                double bl = Math.Min(CornerRadius.BottomLeft, half);

                StreamGeometry geometry = new StreamGeometry();
                using (StreamGeometryContext ctx = geometry.Open())
                {
                    // The figure starts just past the top-left arc and runs clockwise: top edge,
                    // top-right arc, right edge, and so on, ending with the top-left arc back at
                    // the start. It is filled and closed. A radius of 0 gives a zero-size arc,
                    // which leaves a square corner.
                    ctx.BeginFigure(new Point(tl, 0), true, true);
                    ctx.LineTo(new Point(w - tr, 0), true, false);
                    ctx.ArcTo(new Point(w, tr), new Size(tr, tr), 0, false, SweepDirection.Clockwise, true, false);
                    ctx.LineTo(new Point(w, h - br), true, false);
                    ctx.ArcTo(new Point(w - br, h), new Size(br, br), 0, false, SweepDirection.Clockwise, true, false);
                    ctx.LineTo(new Point(bl, h), true, false);
                    ctx.ArcTo(new Point(0, h - bl), new Size(bl, bl), 0, false, SweepDirection.Clockwise, true, false);
                    ctx.LineTo(new Point(0, tl), true, false);
                    ctx.ArcTo(new Point(tl, 0), new Size(tl, tl), 0, false, SweepDirection.Clockwise, true, false);
                }
                // Freezing makes the geometry read-only, which lets WPF render it more cheaply.
                geometry.Freeze();
                return geometry;
            }
        }
    }
}
