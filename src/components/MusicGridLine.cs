/*
 * Records a freehand stroke while the mouse moves with the left button held, and passes its points
 * to finishDraw on release. Points are kept sorted and keyed by x, so the stroke has one y per x,
 * and dragging back over earlier x values replaces them instead of adding a loop. Each move stores
 * the point, rebuilds the white polyline and records the position as m_last_point for the next
 * move.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Shapes;

namespace dalroren.components
{
    class MusicGridLine : Canvas
    {
        public delegate void FinishDraw(List<Point> points);
        public FinishDraw finishDraw;

        public model.MusicGridModel model
        {
            get;
            set;
        }

        private PathGeometry m_pg = new PathGeometry();
        private Path m_path = new Path();
        /// <summary>
        /// Stroke points keyed by their x, in ascending order.
        /// </summary>
        private SortedList<double, Point> points
            = new SortedList<double, Point>();
        private Point m_last_point;
        private Point m_start_point;
        public MusicGridLine()
        {
            this.MouseDown += MusicGridLine_MouseDown;
            this.MouseMove += MusicGridLine_MouseMove;
            this.MouseUp += MusicGridLine_MouseUp;

            m_path.Stroke = Brushes.White;
            m_path.StrokeThickness = 2;
            m_path.Data = m_pg;
            this.Children.Add(m_path);
        }

        /// <summary>
        /// Stores pos, then drops every point whose x lies strictly between the previous pointer x
        /// and this one. With points at 10, 15 and 20 and a move from 20 back to 12, it adds 12 and
        /// drops 15, leaving 10, 12 and 20. If the previous x is no longer a key, nothing is
        /// dropped.
        /// </summary>
        private void FreshPoint(Point pos)
        {
            if (points.ContainsKey(pos.X))
            {
                points.Remove(pos.X);
            }
            points.Add(pos.X, new Point(pos.X, pos.Y));
            if (!points.ContainsKey(m_last_point.X))
            {
                return;
            }

            List<double> deleteKey = new List<double>();
            if (pos.X > m_last_point.X)
            {
                for (int k = points.IndexOfKey(m_last_point.X) + 1;
                    k < points.IndexOfKey(pos.X); ++k)
                {
                    deleteKey.Add(points.Keys[k]);
                }
            }
            else
            {
                for (int k = points.IndexOfKey(m_last_point.X) - 1;
                    k > points.IndexOfKey(pos.X); --k)
                {
                    deleteKey.Add(points.Keys[k]);
                }
            }
            foreach (var k in deleteKey)
            {
                points.Remove(k);
            }
        }

        /// <summary>
        /// Rebuilds the figure from scratch. It starts at the leftmost point and draws straight
        /// segments through all points in x order, so the first segment has zero length.
        /// </summary>
        private void FreshPath()
        {
            m_pg.Clear();
            if (points.Count <= 0)
            {
                return;
            }
            PathFigure pathFigure = new PathFigure();
            pathFigure.StartPoint = new Point(points.Keys[0], points.Values[0].Y);

            var segments = new PathSegmentCollection();
            foreach(var v in points)
            {
                var lineSegment = new LineSegment();
                lineSegment.Point = v.Value;
                lineSegment.IsSmoothJoin = true;
                segments.Add(lineSegment);
            }

            pathFigure.Segments = segments;
            pathFigure.IsClosed = false;
            pathFigure.IsFilled = false;
            m_pg.Figures.Add(pathFigure);
        }
        /// <summary>
        /// The points are cleared only after finishDraw receives them, so without a handler the
        /// finished stroke stays visible.
        /// </summary>
        private void MusicGridLine_MouseUp(object sender, MouseButtonEventArgs e)
        {
            Point pos = e.GetPosition(this);
            FreshPoint(pos);
            if (this.finishDraw != null)
            {
                finishDraw(points.Values.ToList<Point>());
                points.Clear();
            }
            FreshPath();
        }

        private void MusicGridLine_MouseMove(object sender, MouseEventArgs e)
        {
            if (e.LeftButton != MouseButtonState.Pressed)
            {
                return;
            }

            Point pos = e.GetPosition(this);
            FreshPoint(pos);
            FreshPath();
            m_last_point = pos;

        }

        /// <summary>
        /// A press starts a new stroke, dropping any earlier points.
        /// </summary>
        private void MusicGridLine_MouseDown(object sender, MouseButtonEventArgs e)
        {
            points.Clear();
            Point pos = e.GetPosition(this);
            m_last_point = pos;
            m_start_point = pos;
            points.Add(pos.X, pos);
        }

        private void Render(DrawingContext drawingContext)
        {
        }
    }
}
