/*
 * Draws the background grid of a note editor and handles a drag-to-select strip over it.
 * MusicGridBasic reads the editor's MusicGridModel, so InitModel must be called before anything is
 * drawn. In the simple key mode it first paints a black background with horizontal rows. It then
 * draws dashed edit columns and, from the model's tempo map, a line on every beat, with thicker
 * lines at the start of each measure. The public renderRect limits which vertical lines are drawn
 * and which notes affect clipping. UpdateSimpleNote clips the drawing so the grid does not show
 * under note rectangles. MusicGridLineErase reports a horizontal range dragged with the mouse
 * through its finishErase delegate.
 */
using dalroren.model;
using Melanchall.DryWetMidi.Core;
using Melanchall.DryWetMidi.Interaction;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Threading;

namespace dalroren.components
{
    public class MusicGridBasic : Canvas
    {
        public MusicGridModel model { get; set; }

        /// <summary>
        /// Visible area in this canvas's coordinates, set by the owner. Vertical lines left of Left
        /// are skipped, drawing stops past Right, and only notes that intersect it are cut out of
        /// the clip.
        /// </summary>
        public Rect renderRect;
        public MusicGridBasic()
        {
        }

        protected override void OnRender(DrawingContext drawingContext)
        {
            Render(drawingContext);
        }

        public void InitModel(MusicGridModel model)
        {
            this.model = model;
        }

        private void Render(DrawingContext drawingContext)
        {
            // Nothing is drawn until a model with a tempo map and a selected singer exists.
            if (model == null || model.tempo_map == null)
            {
                return;
            }
            SingerItem current = this.model.GetSelectedSinger();
            if (current == null)
            {
                return;
            }

            // Width and Height, not the Actual sizes, bound the line lengths and the last
            // time-signature segment.
            int width = (int)this.Width;
            int height = (int)this.Height;

            Pen pen1 = new Pen(new SolidColorBrush(Color.FromArgb(255, 42, 40, 60)), 3);
            double offset1 = pen1.Thickness / 2;
            // A guideline at half the 3-pixel measure pen's thickness is pushed before any
            // drawing, for pixel snapping.
            GuidelineSet guideline1 = new GuidelineSet(new double[] { offset1 }, new double[] { offset1 });
            drawingContext.PushGuidelineSet(guideline1);

            Pen pen2 = new Pen(new SolidColorBrush(Color.FromArgb(255, 42, 40, 60)), 1);
            pen2.DashStyle = DashStyles.Dash;
            Pen penbeat = new Pen(new SolidColorBrush(Color.FromArgb(255, 42, 40, 60)), 2);
            Pen simpleLine = new Pen(new SolidColorBrush(Color.FromArgb(255, 42, 40, 60)), 1);
            SolidColorBrush blackBrush = new SolidColorBrush(Color.FromArgb(255, 0, 0, 0));

            // 简谱界面横线
            if (current.keyTypeMode == Piano.KeyTypeMode.Simple)
            {
                Rect backcRect = new Rect(0, 0, width, height);
                drawingContext.DrawRectangle(blackBrush, null, backcRect);
                // One horizontal row every m_simpleEditHeight pixels, from the top to the bottom
                // edge inclusive.
                for (double i = 0; i <= height; i += model.m_simpleEditHeight)
                {
                    drawingContext.DrawLine(simpleLine, new Point(0, i), new Point(this.ActualWidth, i));
                }
            }

            // Dashed columns sit every m_editWidth pixels from x = 0. Columns before
            // renderRect.Left are skipped, and the loop stops at the first column past Right.
            for (double i = 0; i < this.ActualWidth; i += model.m_editWidth)
            {
                if (i >= renderRect.Left)
                {
                    if (i > renderRect.Right)
                    {
                        break;
                    }
                    drawingContext.DrawLine(pen2, new Point(i, 0), new Point(i, height));
                }
            }

            // len2 is the x position of the current beat in pixels. lasttick is the x position
            // where the current time signature ends.
            double lasttick = width;
            double len2 = 0;
            var timeSignatures = model.tempo_map.GetTimeSignatureChanges();
            List<KeyValuePair<long, TimeSignature>> keyValuePairs = DryWetMidiUtilities.ToKeyValueList(timeSignatures);
            for (int i = 0; i < keyValuePairs.Count; i++)
            {
                // Once a segment starts right of the visible area, no later segment can be
                // visible.
                if (len2 > renderRect.Right)
                {
                    break;
                }
                KeyValuePair<long, TimeSignature> ks = keyValuePairs[i];
                int pos = 0;
                int jump = BeatItem.GetBeatLen(ks.Value.Denominator);
                int measure = ks.Value.Numerator;

                // A segment's pixel length comes from its tick length. One MinEditWidth times
                // scale_x_ covers 1/32 of a quarter note. For example, with 480 ticks per quarter
                // note there are 15 ticks per unit, so a change 1920 ticks later ends 128 ×
                // MinEditWidth × scale_x_ pixels after the segment start.
                if (i < keyValuePairs.Count - 1)
                {
                    var ks2 = keyValuePairs[i + 1];
                    long dutation = ks2.Key - ks.Key;
                    int ticksPerQuarterNote = (this.model.tempo_map.TimeDivision as TicksPerQuarterNoteTimeDivision).TicksPerQuarterNote / 32;
                    lasttick = len2 + dutation * model.MinEditWidth * model.scale_x_ / ticksPerQuarterNote;
                }
                else
                {
                    // The last time signature runs to the right edge of the canvas.
                    lasttick = width;
                }

                while (len2 < lasttick)
                {
                    if (len2 > renderRect.Right)
                    {
                        break;
                    }

                    // Beats left of the visible area are still counted, so pos stays in step with
                    // the measure and the thick lines land on the true downbeats.
                    bool editable = true;
                    if (len2 < renderRect.Left)
                    {
                        editable = false;
                    }
                    if (editable)
                    {
                        // pos restarts at 0 for each time signature. Every numerator-th beat, such
                        // as beats 0, 4, 8 in 4/4, also gets the 3-pixel measure line under the
                        // 2-pixel beat line.
                        if (pos % measure == 0)
                        {
                            drawingContext.DrawLine(pen1, new Point(len2, 0), new Point(len2, height));
                        }
                        drawingContext.DrawLine(penbeat, new Point(len2, 0), new Point(len2, height));
                    }
                    pos++;
                    // Advances by the beat length for this denominator, scaled the same way as the
                    // segment length.
                    len2 += jump * model.MinEditWidth * model.scale_x_;
                }
            }
        }

        /// <summary>
        /// Builds the clip from the whole control minus every scaled rectangle of the non-rest
        /// notes, so grid lines disappear under the notes. Note rectangles are stored unscaled and
        /// are multiplied by scale_x_ and scale_y_ here.
        /// </summary>
        public void UpdateSimpleNote(List<SimpleNote> tone_list)
        {
            if (model == null)
            {
                return;
            }

            Geometry backgroud = new RectangleGeometry(new Rect(0, 0, ActualWidth, ActualHeight));
            Geometry result = backgroud;
            foreach (var note in tone_list)
            {
                if (!note.rest)
                {
                    foreach (var rt in note.rects)
                    {
                        // 累加
                        Rect rect = new Rect(rt.Left * model.scale_x_, rt.Top * model.scale_y_, rt.Width * model.scale_x_, rt.Height * model.scale_y_);
                        Geometry rectGeometry = new RectangleGeometry(rect);
                        // Only note rectangles that touch the visible area are cut out, which
                        // keeps the combined geometry small.
                        if (rect.IntersectsWith(renderRect))
                            result = Geometry.Combine(result, rectGeometry, GeometryCombineMode.Exclude, null);
                    }
                }
            }

            // The Xor of the old and new clips is empty only when both cover the same area. In
            // that case the clip is left alone and no redraw is requested.
            if (Clip == null || !Geometry.Combine(Clip, result, GeometryCombineMode.Xor, null).IsEmpty())
            {
                Clip = result;
                this.InvalidateVisual();
            }
        }

        private Drawing DrawBackgroud()
        {
            DrawingGroup backgroundDrawing = new DrawingGroup();
            // Records the same drawing as OnRender into a DrawingGroup. The using block closes the
            // context before the group is returned, which is when the recorded content is
            // committed.
            using (DrawingContext drawingContext = backgroundDrawing.Open())
            {
                Render(drawingContext);

                return backgroundDrawing;
            }
        }
    }

    /// <summary>
    /// A drag overlay. Mouse down fixes both ends at the pointer, a left-button drag widens the
    /// range, and mouse up reports the range and removes the highlight.
    /// </summary>
    class MusicGridLineErase : Canvas
    {
        public delegate void FinishErase(double start, double end);
        public FinishErase finishErase;
        public MusicGridLineErase()
        {
            this.MouseDown += MusicGridLine_MouseDown;
            this.MouseMove += MusicGridLine_MouseMove;
            this.MouseUp += MusicGridLine_MouseUp;
        }

        private Border border;
        private double start_ = -1;
        private double end_ = -1;

        /// <summary>
        /// Nothing is drawn for an empty range, such as a click without movement. With no border,
        /// mouse up reports nothing.
        /// </summary>
        private void DrawBorder()
        {
            if (end_ <= start_)
            {
                return;
            }
            if (border == null)
            {
                // The highlight is created lazily on first use: translucent white, full height,
                // and a Z-index of 100 so it sits above the other children.
                border = new Border();
                border.Background = new SolidColorBrush(Colors.White);
                border.Opacity = 0.4;
                border.BorderThickness = new Thickness(1);
                border.BorderBrush = new SolidColorBrush(Colors.White);
                Canvas.SetZIndex(border, 100);
                Children.Add(border);
            }
            border.Width = end_ - start_;
            border.Height = ActualHeight;
            Canvas.SetLeft(border, start_);
        }

        private void MusicGridLine_MouseUp(object sender, System.Windows.Input.MouseButtonEventArgs e)
        {
            // finishErase is called only when a highlight exists, that is, after a drag with
            // positive width. The range is in this canvas's x coordinates.
            if (border != null)
            {
                Children.Remove(border);
                border = null;
                if (finishErase != null)
                {
                    finishErase(start_, end_);
                }
            }
        }

        private void MusicGridLine_MouseMove(object sender, System.Windows.Input.MouseEventArgs e)
        {
            if (e.LeftButton != System.Windows.Input.MouseButtonState.Pressed)
            {
                return;
            }
            Point point = e.GetPosition(this);
            // A point right of start_ becomes the new end; anything else becomes the new start.
            // Pressing at 100, dragging to 150 and then to 80 gives start 80 and end 150; moving
            // back to 120 then makes the end 120.
            if (point.X > start_)
            {
                end_ = point.X;
            }
            else
            {
                start_ = point.X;
            }

            DrawBorder();
        }

        private void MusicGridLine_MouseDown(object sender, System.Windows.Input.MouseButtonEventArgs e)
        {
            Point point = e.GetPosition(this);
            start_ = point.X;
            end_ = point.X;
        }
    }

}
