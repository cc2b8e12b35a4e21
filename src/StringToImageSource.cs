/*
 * Turns the pack URI of an image shipped with the program into an ImageSource. SVG images are
 * read into a DrawingImage of their filled paths; other images are decoded as bitmaps.
 */
using System;
using System.IO;
using System.Linq;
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
                // The icons draw with path elements, each filled with its fill colour (black when it names none).
                DrawingGroup group = new DrawingGroup();
                foreach (XElement path in XElement.Load(stream).Descendants().Where(e => e.Name.LocalName == "path"))
                {
                    string fill = (string)path.Attribute("fill");
                    Brush brush = fill == null ? Brushes.Black : fill == "none" ? null : new SolidColorBrush((Color)ColorConverter.ConvertFromString(fill));
                    group.Children.Add(new GeometryDrawing(brush, null, Geometry.Parse((string)path.Attribute("d") ?? "")));
                }
                DrawingImage image = new DrawingImage(group);
                image.Freeze();
                return image;
            }
        }
    }
}
