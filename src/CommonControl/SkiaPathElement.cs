/*
 * Draws lists of points as connected lines with SkiaSharp. Each array of Points is one line in
 * unscaled coordinates; a point is drawn at (X * ScaleX, Y * ScaleY) less the origin of the render
 * rectangle given by SetRenderRect, which is also the element's size (its owner places it at the
 * rectangle's origin). The lines are drawn with Paint into a WriteableBitmap that OnRender shows.
 */
using SkiaSharp;
using System;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Media;
using System.Windows.Media.Imaging;

namespace dalroren.CommonControl
{
    public class SkiaPathElement : FrameworkElement
    {
        /// <summary>
        /// Each array is one line, held in unscaled coordinates. The scale and the render-rectangle
        /// offset are applied only while drawing.
        /// </summary>
        private List<SKPoint[]> points_;
        private SKPaint paint_;
        private double scale_x_ = 1;
        private double scale_y_ = 1;
        /// <summary>
        /// Redraw draws nothing until SetRenderRect gives a rectangle of at least one pixel each
        /// way.
        /// </summary>
        private Rect render_rect_ = Rect.Empty;
        /// <summary>
        /// The bitmap is reused while its pixel size stays the same, and replaced when the size
        /// changes.
        /// </summary>
        private WriteableBitmap bitmap_;

        /// <summary>
        /// Each setter redraws at once, so setting several properties in a row redraws once per
        /// property.
        /// </summary>
        public SKPaint Paint
        {
            get { return paint_; }
            set
            {
                paint_ = value;
                Redraw();
            }
        }

        public List<SKPoint[]> Points
        {
            get { return points_; }
            set
            {
                points_ = value;
                Redraw();
            }
        }

        public double ScaleX
        {
            get { return scale_x_; }
            set
            {
                scale_x_ = value;
                Redraw();
            }
        }

        public double ScaleY
        {
            get { return scale_y_; }
            set
            {
                scale_y_ = value;
                Redraw();
            }
        }

        /// <summary>
        /// The element's Width and Height are set to the rectangle's size so that its layout size
        /// matches the bitmap.
        /// </summary>
        public void SetRenderRect(Rect rect)
        {
            render_rect_ = rect;
            Width = rect.Width;
            Height = rect.Height;
            Redraw();
        }

        private void Redraw()
        {
            // A rectangle too small for one pixel drops the bitmap. InvalidateVisual then makes
            // OnRender draw nothing.
            if (render_rect_.IsEmpty || render_rect_.Width < 1 || render_rect_.Height < 1)
            {
                bitmap_ = null;
                InvalidateVisual();
                return;
            }
            // Fractional sizes round up. For example, a width of 100.2 gives a 101-pixel bitmap.
            int width = (int)Math.Ceiling(render_rect_.Width);
            int height = (int)Math.Ceiling(render_rect_.Height);
            if (bitmap_ == null || bitmap_.PixelWidth != width || bitmap_.PixelHeight != height)
            {
                // Pbgra32 has the same byte layout as Skia's Bgra8888 with premultiplied alpha, so
                // Skia can draw straight into the bitmap's back buffer.
                bitmap_ = new WriteableBitmap(width, height, 96, 96, PixelFormats.Pbgra32, null);
            }

            // The back buffer may only be written between Lock and Unlock.
            bitmap_.Lock();
            SKImageInfo info = new SKImageInfo(width, height, SKColorType.Bgra8888, SKAlphaType.Premul);
            using (SKSurface surface = SKSurface.Create(info, bitmap_.BackBuffer, bitmap_.BackBufferStride))
            {
                SKCanvas canvas = surface.Canvas;
                // A reused bitmap still holds the previous drawing, so it is cleared first.
                canvas.Clear(SKColors.Transparent);
                if (points_ != null && paint_ != null)
                {
                    foreach (SKPoint[] line in points_)
                    {
                        if (line == null || line.Length == 0)
                        {
                            continue;
                        }
                        SKPoint[] mapped = new SKPoint[line.Length];
                        for (int i = 0; i < line.Length; i++)
                        {
                            // For example, point (10, 5) with ScaleX 2, ScaleY 4 and a rectangle
                            // origin of (15, 0) is drawn at (5, 20).
                            mapped[i] = new SKPoint((float)(line[i].X * scale_x_ - render_rect_.X),
                                                    (float)(line[i].Y * scale_y_ - render_rect_.Y));
                        }
                        // Polygon mode joins each point to the next, drawing one open polyline per
                        // array.
                        canvas.DrawPoints(SKPointMode.Polygon, mapped, paint_);
                    }
                }
                // Flush finishes the drawing before the buffer is marked dirty and unlocked.
                canvas.Flush();
            }
            // The whole bitmap is marked changed, since it was cleared and redrawn entirely.
            bitmap_.AddDirtyRect(new Int32Rect(0, 0, width, height));
            bitmap_.Unlock();
            InvalidateVisual();
        }

        protected override void OnRender(DrawingContext drawingContext)
        {
            base.OnRender(drawingContext);
            if (bitmap_ != null)
            {
                // At 96 dpi one pixel is one device-independent unit, so the image fills exactly
                // the size that SetRenderRect gave the element.
                drawingContext.DrawImage(bitmap_, new Rect(0, 0, bitmap_.PixelWidth, bitmap_.PixelHeight));
            }
        }
    }
}
