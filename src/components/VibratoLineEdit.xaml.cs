/*
 * Lets the user place, drag and read back control points of a vibrato curve on the edit canvas.
 * Each point is an ellipse handle; adding or dragging one calls FreshPath, which sorts the
 * handles, rebuilds a filled outline from the bottom-left corner through every handle center to
 * the bottom-right corner, refreshes m_points and hands the geometry to the helper that GetY
 * queries. freshDraw fires after every rebuild, modifyPoint only after a user edit.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.TextFormatting;
using System.Windows.Shapes;
using System.Windows.Input;
using dalroren.utility;

namespace dalroren.components
{
    /// <summary>
    /// VibratoLineEdit.xaml 的交互逻辑
    /// </summary>
    public partial class VibratoLineEdit : UserControl
    {
        /// <summary>
        /// Invoked at the end of every FreshPath, even when no points remain.
        /// </summary>
        public delegate void FreshDraw();
        public FreshDraw freshDraw;

        /// <summary>
        /// Invoked only after the user adds or drags a point, not after InitData.
        /// </summary>
        public delegate void ModifyPoint();
        public ModifyPoint modifyPoint;

        private GeometryGroup m_geometry_group = new GeometryGroup();
        /// <summary>
        /// Handle centers as fractions of the canvas's actual size, rounded to three decimals, in
        /// sorted order.
        /// </summary>
        public List<Point> m_points { get; private set; } = new List<Point>();
        private Path m_point_path = new Path();
        private PathGeometry m_pg = new PathGeometry();
        private Path m_path = new Path();
        private Ellipse select_ellipse;
        private List<Ellipse> ellipseList = new List<Ellipse>();
        private GeometryHelp geometry_help = new GeometryHelp();

        public VibratoLineEdit()
        {
            InitializeComponent();

            m_path.Stroke = new SolidColorBrush(Color.FromArgb(255, 135, 135, 135));
            m_path.StrokeThickness = 1;
            m_path.Fill = new SolidColorBrush(Color.FromArgb(32, 0x00, 0x00, 0x00));
            m_path.Data = m_pg;
            edit.Children.Add(m_path);

            m_point_path.Stroke = Brushes.White;
            m_point_path.StrokeThickness = 2;
            m_point_path.Data = m_geometry_group;
            edit.Children.Add(m_point_path);
        }

        private void CLearEllipse()
        {
            foreach (Ellipse e in ellipseList)
            {
                edit.Children.Remove(e);
            }

            ellipseList.Clear();
        }

        /// <summary>
        /// Adds a radius-5 handle centered on pos; Z index 10 keeps it above both paths so it is
        /// hit first.
        /// </summary>
        private void CreateEllipse(Point pos)
        {
            double radius = 5;
            Ellipse el = new Ellipse();
            el.MouseEnter += El_MouseEnter;
            el.MouseLeave += El_MouseLeave;
            el.MouseLeftButtonDown += El_MouseLeftButtonDown;
            el.PreviewMouseLeftButtonUp += El_PreviewMouseLeftButtonUp;
            el.MouseMove += El_MouseMove;
            el.Width = radius * 2;
            el.Height = radius * 2;
            el.Stroke = Brushes.White;
            el.StrokeThickness = 2;
            el.Fill = Brushes.Transparent;
            Panel.SetZIndex(el, 10);
            edit.Children.Add(el);

            Canvas.SetLeft(el, pos.X - radius);
            Canvas.SetTop(el, pos.Y - radius);

            ellipseList.Add(el);
        }

        /// <summary>
        /// Expects canvas coordinates, since each point becomes a handle center directly; the
        /// rebuild fires freshDraw but not modifyPoint.
        /// </summary>
        public void InitData(List<Point> points)
        {
            CLearEllipse();

            foreach (Point pt in points)
            {
                CreateEllipse(pt);
            }

            FreshPath();
        }

        /// <summary>
        /// With ActualWidth 200 and ActualHeight 100, a center at (50, 40) is stored as (0.25,
        /// 0.4).
        /// </summary>
        private void AddPoint(Point pt)
        {
            var x = Math.Round(pt.X / edit.ActualWidth, 3);
            var y = Math.Round(pt.Y / edit.ActualHeight, 3);
            m_points.Add(new Point(x, y));
        }

        private void FreshPath()
        {
            m_pg.Clear();
            m_geometry_group.Children.Clear();
            m_points.Clear();

            // With no handles the path stays empty, but the helper and freshDraw are still
            // refreshed so the cleared state shows.
            if (ellipseList.Count <= 0)
            {
                geometry_help.FreshGeometry(m_path.Data);
                if (freshDraw != null)
                {
                    freshDraw();
                }

                return;
            }

            PathFigure pf = new PathFigure();
            pf.StartPoint = new Point(0, edit.Height);
            PathSegmentCollection psc = new PathSegmentCollection();
            LineSegment ls = new LineSegment();
            Point newPoint = new Point(0, edit.Height);
            ls.Point = newPoint;
            ls.IsSmoothJoin = true;
            psc.Add(ls);

            // Points are joined in list order, so sorting by left edge, then top for equal lefts,
            // keeps a dragged handle from making the outline cross itself.
            ellipseList.Sort(delegate (Ellipse a, Ellipse b)
            {
                double al = Canvas.GetLeft(a);
                double bl = Canvas.GetLeft(b);
                double at = Canvas.GetTop(a);
                double bt = Canvas.GetTop(b);
                if (al == bl)
                {
                    return at.CompareTo(bt);
                }

                return al.CompareTo(bl);
            });

            foreach (Ellipse el in ellipseList)
            {
                // Canvas left and top give the handle's corner, so half its size is added to reach
                // the center.
                double xleft = Canvas.GetLeft(el) + el.Width / 2;
                double xtop = Canvas.GetTop(el) + el.Height / 2;
                newPoint = new Point(xleft, xtop);
                AddPoint(newPoint);

                ls = new LineSegment();
                ls.Point = newPoint;
                ls.IsSmoothJoin = true;
                psc.Add(ls);
   
                EllipseGeometry eg = new EllipseGeometry(newPoint, 0.5, 0.5);
                m_geometry_group.Children.Add(eg);
            }

            // Closing after the bottom-right corner brings the outline back to the bottom-left
            // start, so the fill lies under the curve.
            ls = new LineSegment();
            newPoint = new Point(edit.Width, edit.Height);
            ls.Point = newPoint;
            ls.IsSmoothJoin = true;
            psc.Add(ls);

            pf.Segments = psc;
            pf.IsClosed = true;
            pf.IsFilled = true;

            m_pg.Figures.Add(pf);
            geometry_help.FreshGeometry(m_path.Data);

            if (freshDraw != null)
            {
                freshDraw();
            }
        }

        private void edit_MouseEnter(object sender, MouseEventArgs e)
        {
            Cursor = Cursors.Cross;
        }

        private void edit_MouseLeave(object sender, MouseEventArgs e)
        {
            Cursor = Cursors.Arrow;
        }

        private void edit_MouseLeftButtonUp(object sender, MouseButtonEventArgs e)
        {
            Point pos = e.GetPosition(edit);
            CreateEllipse(pos);
            FreshPath();

            if (modifyPoint != null)
            {
                modifyPoint();
            }
        }

        /// <summary>
        /// Marking the preview event handled keeps the canvas's MouseLeftButtonUp from adding a new
        /// point when a handle is clicked or released.
        /// </summary>
        private void El_PreviewMouseLeftButtonUp(object sender, MouseButtonEventArgs e)
        {
            e.Handled = true;
            if (select_ellipse != null)
            {
                select_ellipse.ReleaseMouseCapture();
                select_ellipse = null;
            }
        }

        private void El_MouseLeave(object sender, MouseEventArgs e)
        {
            Cursor = Cursors.Cross;
        }

        /// <summary>
        /// While a handle holds mouse capture it keeps getting moves off its shape; its center is
        /// clamped to the canvas, so a point dragged past the right edge sits at x equal to
        /// edit.Width.
        /// </summary>
        private void El_MouseMove(object sender, MouseEventArgs e)
        {
            if (select_ellipse != null)
            {
                Point pos = e.GetPosition(edit);
                double rx = select_ellipse.Width / 2;
                pos.X = Math.Min(Math.Max(pos.X, 0), edit.Width);
                pos.Y = Math.Min(Math.Max(pos.Y, 0), edit.Height);

                Canvas.SetLeft(select_ellipse, pos.X - rx);
                Canvas.SetTop(select_ellipse, pos.Y - rx);

                FreshPath();

                if (modifyPoint != null)
                {
                    modifyPoint();
                }
            }
        }

        private void El_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            // Capture lets the drag continue when the pointer outruns the 10-pixel handle.
            select_ellipse = sender as Ellipse;
            if (select_ellipse != null)
            {
                select_ellipse.CaptureMouse();
            }
            
        }

        private void El_MouseEnter(object sender, MouseEventArgs e)
        {
            Cursor = Cursors.Hand;
        }

        /// <summary>
        /// Takes the topmost of the points the helper finds at x and returns its height above the
        /// bottom as a fraction of edit.Height: with Height 100 and topmost y 25 the result is
        /// 0.75, and with no points y stays at Height, giving 0.
        /// </summary>
        public double GetY(double x)
        {
            List<Point> points = geometry_help.GetPointsOnPath(x);
            double y = edit.Height;
            foreach (var p in points)
			{
                if (p.Y < y)
                {
                    y = p.Y;
                }
            }

            if (y >= 0)
            {
                y = (edit.Height - y) / edit.Height;
            }


            return y;
        }
    }
}
