/*
 * Reads a drawn path as points: FreshGeometry flattens the geometry into its figures' vertices,
 * GetPathPoints returns them in drawing order (a figure's start X once), and GetPointsOnPath returns
 * every point where the path crosses a given X. LinePointHelp does the same work for point lists.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Media;

namespace dalroren.utility
{
    public class GeometryHelp
    {
        private List<List<Point>> figures_ = new List<List<Point>>();

        public void FreshGeometry(Geometry geometry)
        {
            figures_.Clear();
            if (geometry == null || geometry.IsEmpty())
            {
                return;
            }

            foreach (PathFigure figure in geometry.GetFlattenedPathGeometry().Figures)
            {
                List<Point> points = new List<Point> { figure.StartPoint };
                foreach (PathSegment segment in figure.Segments)
                {
                    if (segment is LineSegment line)
                    {
                        points.Add(line.Point);
                    }
                    else if (segment is PolyLineSegment poly_line)
                    {
                        points.AddRange(poly_line.Points);
                    }
                }
                figures_.Add(points);
            }
        }

        public List<Point> GetPathPoints()
        {
            List<Point> points = new List<Point>();
            foreach (var figure in figures_)
            {
                // A first segment point at the start point's X is left out, so that X is listed once.
                points.Add(figure[0]);
                points.AddRange(figure.Skip(figure.Count > 1 && figure[1].X == figure[0].X ? 2 : 1));
            }
            return points;
        }

        public List<Point> GetPointsOnPath(double x)
        {
            List<Point> points = new List<Point>();
            foreach (var figure in figures_)
            {
                for (int i = 0; i + 1 < figure.Count; i++)
                {
                    Point p1 = figure[i];
                    Point p2 = figure[i + 1];
                    if (x < Math.Min(p1.X, p2.X) || x > Math.Max(p1.X, p2.X))
                    {
                        continue;
                    }
                    if (p1.X == p2.X)
                    {
                        points.Add(p1);
                        points.Add(p2);
                    }
                    else
                    {
                        points.Add(new Point(x, p1.Y + (p2.Y - p1.Y) * (x - p1.X) / (p2.X - p1.X)));
                    }
                }
            }
            return points;
        }
    }
}
