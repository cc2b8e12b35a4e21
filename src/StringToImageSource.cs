/*
 * Turns the pack URI of an image shipped with the program into an ImageSource. SVG images are
 * read into a DrawingImage (their path, rect, circle, ellipse, line, polyline and polygon
 * elements with fill, stroke and stroke-width); other images are decoded as bitmaps.
 */
using System;
using System.Globalization;
using System.IO;
using System.Windows;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.Xml.Linq;

namespace dalroren
{
    public static class StringToImageSource
    {
        public static ImageSource LoadImage(string uri)
        {
            Uri resource = new Uri(uri, UriKind.RelativeOrAbsolute);
            if (!uri.EndsWith(".svg", StringComparison.OrdinalIgnoreCase))
            {
                return new BitmapImage(resource.IsAbsoluteUri ? resource : new Uri("pack://application:,,," + uri));
            }
            using (Stream stream = Application.GetResourceStream(resource).Stream)
            {
                XElement svg = XElement.Load(stream);
                DrawingGroup group = new DrawingGroup();
                AddElements(group, svg, Brushes.Black, null, 1);
                DrawingImage image = new DrawingImage(group);
                image.Freeze();
                return image;
            }
        }

        private static void AddElements(DrawingGroup group, XElement parent, Brush fill, Brush stroke, double stroke_width)
        {
            foreach (XElement e in parent.Elements())
            {
                Brush e_fill = ReadBrush(e, "fill", fill);
                Brush e_stroke = ReadBrush(e, "stroke", stroke);
                double e_width = ReadDouble(e, "stroke-width", stroke_width);
                Geometry geometry = null;
                switch (e.Name.LocalName)
                {
                    case "g":
                        AddElements(group, e, e_fill, e_stroke, e_width);
                        break;
                    case "path":
                        geometry = Geometry.Parse((string)e.Attribute("d") ?? "");
                        break;
                    case "rect":
                        geometry = new RectangleGeometry(new Rect(ReadDouble(e, "x", 0), ReadDouble(e, "y", 0), ReadDouble(e, "width", 0), ReadDouble(e, "height", 0)),
                                                         ReadDouble(e, "rx", 0), ReadDouble(e, "ry", ReadDouble(e, "rx", 0)));
                        break;
                    case "circle":
                        geometry = new EllipseGeometry(new Point(ReadDouble(e, "cx", 0), ReadDouble(e, "cy", 0)), ReadDouble(e, "r", 0), ReadDouble(e, "r", 0));
                        break;
                    case "ellipse":
                        geometry = new EllipseGeometry(new Point(ReadDouble(e, "cx", 0), ReadDouble(e, "cy", 0)), ReadDouble(e, "rx", 0), ReadDouble(e, "ry", 0));
                        break;
                    case "line":
                        geometry = new LineGeometry(new Point(ReadDouble(e, "x1", 0), ReadDouble(e, "y1", 0)), new Point(ReadDouble(e, "x2", 0), ReadDouble(e, "y2", 0)));
                        break;
                    case "polyline":
                    case "polygon":
                        geometry = Geometry.Parse("M" + ((string)e.Attribute("points") ?? "") + (e.Name.LocalName == "polygon" ? "Z" : ""));
                        break;
                }
                if (geometry != null)
                {
                    Pen pen = e_stroke == null ? null : new Pen(e_stroke, e_width);
                    group.Children.Add(new GeometryDrawing(e_fill, pen, geometry));
                }
            }
        }

        private static Brush ReadBrush(XElement e, string name, Brush inherited)
        {
            string value = (string)e.Attribute(name);
            if (value == null)
            {
                return inherited;
            }
            if (value == "none")
            {
                return null;
            }
            return new SolidColorBrush((Color)ColorConverter.ConvertFromString(value));
        }

        private static double ReadDouble(XElement e, string name, double default_value)
        {
            string value = (string)e.Attribute(name);
            if (value == null)
            {
                return default_value;
            }
            return double.Parse(value.Replace("px", ""), CultureInfo.InvariantCulture);
        }
    }
}
