/*
 * Lets the user place control points by clicking, previews a smooth curve through them, and passes
 * points from the flattened curve to finishDraw on OK. Points live in end_points keyed by unscaled
 * x, so they stay sorted left to right with one y per x; every refresh multiplies by scale_x_ and
 * scale_y_ to get screen positions. Each click or scale change redraws the markers, the curve and
 * a surrounding box with OK and Cancel placed at its top right. OK and Cancel both clear the
 * points and hide the box.
 */
using System;
using System.CodeDom.Compiler;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Shapes;

namespace dalroren.components
{
    /// <summary>
    /// Interaction logic for MusicGridDrawPoint.xaml
    /// </summary>
    public partial class MusicGridDrawPoint : UserControl
    {
        /// <summary>
        /// Called on OK with the points from GeometryHelp; nothing is sent when it is unset.
        /// </summary>
        public delegate void FinishDraw(List<Point> points);
        public FinishDraw finishDraw;

        public model.MusicGridModel model
        {
            get;
            set;
        }
        /// <summary>
        /// m_path shows the curve, and m_point_path draws the markers held in m_geometry_group.
        /// </summary>
        private Path m_path = new Path();
        private Path m_point_path = new Path();
        private GeometryGroup m_geometry_group = new GeometryGroup();
        private PathGeometry m_test_pg = new PathGeometry();
        private Path m_test_path = new Path();
        /// <summary>
        /// Control points in unscaled coordinates, mapping x to y.
        /// </summary>
        private SortedList<double, double> end_points = new SortedList<double, double>();
        private double scale_x_ = 1;
        private double scale_y_ = 1;

        public MusicGridDrawPoint()
        {
            InitializeComponent();

            this.MouseDown += MusicGridDrawPoint_MouseDown;

            m_path.Stroke = Brushes.White;
            m_path.StrokeThickness = 2;
            grid.Children.Add(m_path);

            m_point_path.Stroke = Brushes.White;
            m_point_path.StrokeThickness = 2;
            m_point_path.Data = m_geometry_group;
            grid.Children.Add(m_point_path);

            m_test_path.Stroke = Brushes.Blue;
            m_test_path.StrokeThickness = 1;
            m_test_path.Data = m_test_pg;
            grid.Children.Add(m_test_path);
        }

        private void HideModify()
        {
            border.Visibility = Visibility.Hidden;
            btOK.Visibility = Visibility.Hidden;
            btCancle.Visibility = Visibility.Hidden;
        }

        /// <summary>
        /// Fits the box around the points. The left edge sits 10 pixels before the first point
        /// (floored at 0), the top 40 above the highest point (floored at 0), the width reaches 70
        /// past the last point, and the height reaches the lowest point plus 10. Example: scaled x
        /// of 50 and 150 give a left of 40 and a width of 150 + 70 - 40 = 180.
        /// </summary>
        private void FreshBorder()
        {
            if (end_points.Count < 1)
            {
                HideModify();
                return;
            }
            double left = end_points.Keys[0] * scale_x_;
            if (left > 10)
            {
                left = left - 10;
            }
            else
            {
                left = 0;
            }
            double top = end_points.Values[0] * scale_y_;
            double bottom = 0;
            for (int i = 0; i < end_points.Count; ++i)
            {
                var yy = end_points.Values[i] * scale_y_;
                if (yy < top)
                {
                    top = yy;
                }
                if (yy > bottom)
                {
                    bottom = yy;
                }
            }

            if (top > 40)
            {
                top = top - 40;
            }
            else
            {
                top = 0;
            }

            border.Width = end_points.Keys[end_points.Count - 1] * scale_x_ + 70 - left;
            border.Height = (bottom - top) + 10;

            Canvas.SetLeft(border, left);
            Canvas.SetTop(border, top);

            // OK sits 55 pixels left of the box's right edge and Cancel 25 pixels right of OK,
            // both 10 below the top.
            left = border.Width + left - 55;
            Canvas.SetLeft(btOK, left);
            Canvas.SetTop(btOK, top + 10);

            left = left + 25;
            Canvas.SetLeft(btCancle, left);
            Canvas.SetTop(btCancle, top + 10);

            border.Visibility = Visibility.Visible;
            btOK.Visibility = Visibility.Visible;
            btCancle.Visibility = Visibility.Visible;

        }

        private void FreshPoint()
        {
            // Each point is redrawn as a ring of radius 4 plus a tiny dot of radius 0.5 at its
            // scaled position.
            m_geometry_group.Children.Clear();
            if (end_points.Count <= 0)
            {
                return;
            }
            for (int i = 0; i < end_points.Count; ++i)
            {
                Point p = new Point(end_points.Keys[i] * scale_x_, end_points.Values[i] * scale_y_);
                EllipseGeometry eg = new EllipseGeometry(p, 4, 4);
                EllipseGeometry eg1 = new EllipseGeometry(p, 0.5, 0.5);
                m_geometry_group.Children.Add(eg);
                m_geometry_group.Children.Add(eg1);
            }
        }

        /// <summary>
        /// Joins consecutive points with cubic Béziers whose two control points sit at the
        /// horizontal midpoint, the first at the previous point's height and the second at the next
        /// point's height. This gives flat tangents at every point: from (0,10) to (20,30) the
        /// controls are (10,10) and (10,30). The curve is flattened into line segments before
        /// display, and OK reads that flattened geometry.
        /// </summary>
        private void FreshPath()
        {
            if (end_points.Count <= 0)
            {
                return;
            }

            PathFigure pathFigure = new PathFigure();
            pathFigure.StartPoint = new Point(end_points.Keys[0] * scale_x_, end_points.Values[0] * scale_y_);

            var segments = new PathSegmentCollection();
            Point prePoint = pathFigure.StartPoint;
            List<Point> ps = new List<Point>();
            List<Point> points = new List<Point>();
            points.Add(prePoint);

            for (int i = 1; i < end_points.Count; i++)
            {
                Point pt = new Point(end_points.Keys[i] * scale_x_, end_points.Values[i] * scale_y_);

                double cx = (prePoint.X + pt.X) / 2;
                double cy = prePoint.Y;
                ps.Add(new Point(cx, cy));

                cx = (prePoint.X + pt.X) / 2;
                cy = pt.Y;
                ps.Add(new Point(cx, cy));

                ps.Add(pt);
                points.Add(pt);

                prePoint = pt;
            }

            var polyBezierSegment = new PolyBezierSegment(ps, true);
            segments.Add(polyBezierSegment);

            pathFigure.Segments = segments;
            pathFigure.IsClosed = false;

            var fatTheGoat = new PathGeometry
            {
                Figures = {pathFigure}
            };
            var the = fatTheGoat.GetFlattenedPathGeometry();
            m_path.Data = the;
        }


        private void MusicGridDrawPoint_MouseDown(object sender, MouseButtonEventArgs e)
        {
            Point pos = e.GetPosition(this);
            double x = pos.X / scale_x_;

            // Keys are x values, so clicking an x already present replaces its y instead of adding
            // a second point.
            if (end_points.ContainsKey(x))
            {
                end_points.Remove(x);
            }
            end_points.Add(x, pos.Y / scale_y_);
            FreshPoint();
            FreshPath();
            FreshBorder();
        }

        private void btOK_Click(object sender, RoutedEventArgs e)
        {
            HideModify();

            if (finishDraw != null)
            {
                utility.GeometryHelp gh = new utility.GeometryHelp();
                // The geometry is read before it is cleared below, so this step has to come first.
                gh.FreshGeometry(m_path.Data);

                finishDraw(gh.GetPathPoints());
            }
            // The geometry is emptied in place because FreshPath returns early once no points
            // remain and would leave the old curve shown.
            if (m_path.Data != null && m_path.Data is PathGeometry)
            {
                ((PathGeometry)m_path.Data).Clear();
            }
            end_points.Clear();
            FreshPoint();
        }

        /// <summary>
        /// Discards the points and the curve without calling finishDraw.
        /// </summary>
        private void btCancle_Click(object sender, RoutedEventArgs e)
        {
            HideModify();
            if (m_path.Data != null && m_path.Data is PathGeometry)
            {
                ((PathGeometry)m_path.Data).Clear();
            }
            end_points.Clear();
            FreshPoint();
        }

        /// <summary>
        /// Stored points are unscaled, so following a zoom needs only the three redraws.
        /// </summary>
        public void ChangeScale(double scaleX, double scaleY)
        {
            this.scale_x_ = scaleX;
            this.scale_y_ = scaleY;

            FreshPoint();
            FreshPath();
            FreshBorder();
        }
    }
}
