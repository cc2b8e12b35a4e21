/*
 * Paints the note grid background on a Canvas from OnRender, using GridModel's row and column
 * sizes, its tempo map and the selected singer's key mode. It draws in layers: first the row fills
 * and horizontal lines, chosen by key mode; then dashed vertical lines every m_editWidth; then
 * beat and bar lines laid out per time-signature segment; and, for singer tracks, dark bands above
 * upPitch and below lowPitch. Vertical lines appear only where x lies inside renderRect, so
 * callers set renderRect to the visible area and call Invaldated to repaint. Nothing is drawn
 * until GridModel, its tempo_map and a selected singer all exist.
 */
using System;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Media;
using static System.Windows.Forms.DataFormats;

namespace dalroren.components
{
    class MusicGridBackImage : Canvas
    {

        public model.MusicGridModel GridModel
        {
            get;
            set;
        } = null;
        /// <summary>
        /// The horizontal window for vertical lines: x values left of Left are skipped, and the
        /// loops stop once x passes Right.
        /// </summary>
        public Rect renderRect;
        /// <summary>
        /// In Simple key mode, this selects the lighter fill bg instead of bk.
        /// </summary>
        public bool isAiMode = false;
        public MusicGridBackImage()
        {

        }

        protected override void OnRender(DrawingContext drawingContext)
        {
            Render(drawingContext);
        }

        private void Render(DrawingContext drawingContext)
        {
            if (this.GridModel == null || this.GridModel.tempo_map == null)
            {
                return;
            }

            var sm = this.GridModel.GetSelectedSinger();
            if (sm == null)
            {
                return;
            }

            int w = (int)this.Width;
            int h = (int)this.Height;

            // A 3-pixel pen marks bar starts; the guideline set offset by half its width aligns
            // strokes to device pixels so thick lines render sharp.
            Pen linePen = new Pen(new SolidColorBrush(Color.FromArgb(255, 42, 40, 60)), 3);
            double halfPenWidth = linePen.Thickness / 2;
            var guidelines = new GuidelineSet();
            guidelines.GuidelinesX.Add(halfPenWidth);
            guidelines.GuidelinesY.Add(halfPenWidth);
            drawingContext.PushGuidelineSet(guidelines);

            Pen lineGray = new Pen(new SolidColorBrush(Color.FromArgb(255, 42, 40, 60)), 1);
            lineGray.DashStyle = DashStyles.Dash;

            Pen lineDown = new Pen(new SolidColorBrush(Color.FromArgb(255, 42, 40, 60)), 2);
            Pen linePen1 = new Pen(new SolidColorBrush(Color.FromArgb(255, 42, 40, 60)), 1);

            SolidColorBrush bk = new SolidColorBrush(Color.FromArgb(255, 21, 22, 29));
            SolidColorBrush bd = new SolidColorBrush(Color.FromArgb(255, 3, 3, 22));
            SolidColorBrush bg = new SolidColorBrush(Color.FromArgb(255, 49, 50, 78));

            int cur_pitch = 0;
            double yy;
            List<KeyValuePair<long, Melanchall.DryWetMidi.Interaction.TimeSignature>> tsc;

            // Simple and Beat modes fill the whole area and rule rows from the top, every
            // m_simpleEditHeight or m_editHeight; the other modes build piano rows from the
            // bottom.
            if (sm.keyTypeMode == Piano.KeyTypeMode.Simple)
            {
                Rect rect = new Rect(0, 0, w, h);
                if (isAiMode)
                {
                    drawingContext.DrawRectangle(bg, null, rect);
                }
                else
                {
                    drawingContext.DrawRectangle(bk, null, rect);
                }
                for (yy = 0; yy <= h; yy += this.GridModel.m_simpleEditHeight)
                {
                    drawingContext.DrawLine(linePen1, new Point(0, yy), new Point(this.ActualWidth, yy));
                }
            }
            else if (sm.keyTypeMode == Piano.KeyTypeMode.Beat)
            {
                Rect rectw = new Rect(0, 0, w, h);
                drawingContext.DrawRectangle(bk, null, rectw);
                for (yy = 0; yy <= h; yy += this.GridModel.m_editHeight)
                {
                    drawingContext.DrawLine(linePen1, new Point(0, yy), new Point(this.ActualWidth, yy));
                }
            }
            else
            {
                // Rows climb from the bottom one pitch at a time, so cur_pitch counts semitones up
                // from the lowest row, and each block spans yy - m_editHeight to yy.
                for (yy = h; yy >= 0; yy -= this.GridModel.m_editHeight)
                {
                    int p = cur_pitch % 12;
                    var block_rect = new Rect(0, yy - this.GridModel.m_editHeight, w, this.GridModel.m_editHeight);
                    // Remainders 1, 3, 6, 8 and 10 follow the black-key pattern of an octave
                    // starting at C. Only Normal mode fills those rows with the darker bd; every
                    // other row, and every row in other modes, gets bk.
                    if (p == 1 || p == 3 || p == 6 || p == 8 || p == 10)
                    {
                        if (sm.keyTypeMode == Piano.KeyTypeMode.Normal)
                        {
                            drawingContext.DrawRectangle(bd, null, block_rect);
                        }
                        else
                        {
                            drawingContext.DrawRectangle(bk, null, block_rect);
                        }
                    }
                    else
                    {
                        drawingContext.DrawRectangle(bk, null, block_rect);
                    }
                    ++cur_pitch;
                    drawingContext.DrawLine(linePen1, new Point(0, yy), new Point(this.ActualWidth, yy));

                }
            }


            // Dashed lines every m_editWidth across the width, limited to renderRect.
            for (double xx = 0; xx < this.ActualWidth; xx += this.GridModel.m_editWidth)
            {
                if (xx < this.renderRect.Left)
                {
                    continue;
                }
                if (xx > this.renderRect.Right)
                {
                    break;
                }
                drawingContext.DrawLine(lineGray, new Point(xx, 0), new Point(xx, h));
            }

            double endx = w;
            double curx = 0;
            // Time-signature changes as (tick, signature) pairs. Each segment is drawn from curx
            // up to endx, the x where the next change begins, or the full width for the last
            // change.
            tsc = GridModel.tempo_map.GetTimeSignatureChanges().ToKeyValueList();
            for (int i = 0; i < tsc.Count; ++i)
            {
                if (curx > this.renderRect.Right)
                {
                    break;
                }
                //节拍改变的量
                var t = tsc[i];
                var numerator = 0;
                var len = BeatItem.GetBeatLen(t.Value.Denominator);
                var beat = t.Value.Numerator;

                if (i < tsc.Count - 1)
                {
                    var nextBeat = tsc[i + 1];
                    var detail = nextBeat.Key - t.Key;

                    // Ticks become pixels at tpq/32 ticks per MinEditWidth*scale_x_. With tpq 480,
                    // ticksPerWidth is 15, so a 1920-tick segment at MinEditWidth 3 and scale 1
                    // spans 1920 * 3 / 15 = 384 pixels.
                    var tpq = (GridModel.tempo_map.TimeDivision as Melanchall.DryWetMidi.Core.TicksPerQuarterNoteTimeDivision).TicksPerQuarterNote;
                    var ticksPerWidth = tpq / 32;
                    endx = curx + ((long)detail * GridModel.MinEditWidth * GridModel.scale_x_) / (long)ticksPerWidth;
                }
                else
                {
                    endx = w;
                }

                // Steps one beat at a time by GetBeatLen(denominator) * MinEditWidth * scale_x_.
                // Every beat gets the 2-pixel line, and every beat-th step gets the 3-pixel pen as
                // well; numerator restarts at 0 in each segment, so bar counting restarts at each
                // time-signature change.
                while (curx < endx)
                {
                    if (curx > this.renderRect.Right)
                    {
                        break;
                    }
                    var render1 = true;
                    if(curx < this.renderRect.Left || curx > this.renderRect.Right)
                    {
                        render1 = false;
                    }
                    if(render1)
                    {
                        if (numerator % beat == 0)
                        {
                            drawingContext.DrawLine(linePen, new Point(curx, 0), new Point(curx, h));
                        }
                        drawingContext.DrawLine(lineDown, new Point(curx, 0), new Point(curx, h));
                    }
                    
                    ++numerator;
                    curx += len * GridModel.MinEditWidth * GridModel.scale_x_;

                }
            }

            if (sm.type == TrackType.Singer)
            {
                // y for the top pitch is clamped at 0 so the upper band never starts above the
                // canvas.
                double pitch_up = GridModel.GetSimpleKeyY(sm.upPitch, sm);
                if(pitch_up < 0)
                {
                    pitch_up = 0;
                }
                double pitch_low = GridModel.GetSimpleKeyY(sm.lowPitch, sm);

                // The upper band runs from the top down to upPitch's y, and the lower band runs
                // from lowPitch's y downward; each is edged with the 3-pixel pen.
                Rect rectUp = new Rect(0, 0, w, pitch_up);
                // In integer math 255 * 112 / 255 is 112, which gives a semi-transparent black
                // over the out-of-range rows.
                SolidColorBrush border_color = new SolidColorBrush(Color.FromArgb(255 * 112 / 255, 0, 0, 0));
                drawingContext.DrawRectangle(border_color, null, rectUp);
                drawingContext.DrawLine(linePen, new Point(0, pitch_up), new Point(this.ActualWidth, pitch_up));

                Rect rectBottom = new Rect(0, pitch_low, w, h);
                drawingContext.DrawRectangle(border_color, null, rectBottom);
                drawingContext.DrawLine(linePen, new Point(0, pitch_low), new Point(this.ActualWidth, pitch_low));
            }
        }

        /// <summary>
        /// Public trigger for a repaint through OnRender.
        /// </summary>
        public void Invaldated()
        {
            InvalidateVisual();
        }
    }
}
