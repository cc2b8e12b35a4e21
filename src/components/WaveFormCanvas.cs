/*
 * The drawing surface of WaveFormControl. It draws either the outlines of an audio file's
 * waveform (Lines: one closed outline per channel, X in ticks of audio time, Y in units of the
 * unscaled track height) or the notes of a MIDI file (midi_file_). Times map to X the way the
 * other track views map the score: GridModel's position without the score's own zoom, divided by
 * hori_scaling and multiplied by the track view's scale_x. Update lays it out at a new height and
 * returns its width.
 */
using dalroren.model;
using Melanchall.DryWetMidi.Core;
using Melanchall.DryWetMidi.Interaction;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;

namespace dalroren.components
{
    public class WaveFormCanvas : Control
    {
        /// <summary>
        /// Horizontal zoom of the track view, applied last in GetX; it scales both waveforms and
        /// MIDI notes.
        /// </summary>
        public double scale_x = 1;
        /// <summary>
        /// Multiplies waveform Y values only; MIDI notes are sized from ActualHeight instead.
        /// </summary>
        public double scale_y = 1;
        public double hori_scaling = 2;
        /// <summary>
        /// Needed for any drawing or width: while it is null, Update returns 0 and OnRender draws
        /// only the transparent background.
        /// </summary>
        public MusicGridModel GridModel;
        public MidiFile midi_file_;

        /// <summary>
        /// 波形的轮廓，每个声道一条
        /// </summary>
        public PointCollection[] Lines { get; set; }

        /// <summary>
        /// MIDI音符：开始时间、结束时间、音高
        /// </summary>
        private List<Tuple<TimeSpan, TimeSpan, int>> notes_ = new List<Tuple<TimeSpan, TimeSpan, int>>();
        /// <summary>
        /// The MidiFile that notes_ was last read from, compared by reference, so notes are read
        /// once per file object rather than on every Update or render.
        /// </summary>
        private MidiFile notes_file_;
        /// <summary>
        /// Lowest and highest pitch in notes_, setting the vertical range of the note rows; a file
        /// with no notes keeps the previous values, 0 and 127 at first.
        /// </summary>
        private int min_note_ = 0;
        private int max_note_ = 127;

        private readonly Brush wave_brush_ = new SolidColorBrush(Color.FromArgb(0x99, 0x6C, 0x8C, 0xFF));
        private readonly Brush note_brush_ = new SolidColorBrush(Color.FromArgb(0xCC, 0x6C, 0x8C, 0xFF));

        private double GetX(TimeSpan time)
        {
            // Maps a time to the grid's X, undoes the grid's own zoom, then applies this view's;
            // for example GetXPos 400 with scale_x_ 2, hori_scaling 2 and scale_x 1.5 gives 400 /
            // 2 / 2 * 1.5 = 150.
            return GridModel.GetXPos((MetricTimeSpan)time) / GridModel.scale_x_ / hori_scaling * scale_x;
        }

        /// <summary>
        /// 按新的高度重新布局，返回内容宽度
        /// </summary>
        public double Update(double height)
        {
            double width = 0;
            if (GridModel != null)
            {
                // Waveform outlines win over midi_file_ when both are set, matching OnRender, so
                // the width always fits what is actually drawn.
                if (Lines != null)
                {
                    foreach (PointCollection line in Lines)
                    {
                        if (line.Count > 0)
                        {
                            // Point X values are ticks, so the largest X of each outline is turned
                            // back into a TimeSpan; the width is the furthest end across all
                            // channels.
                            width = Math.Max(width, GetX(TimeSpan.FromTicks((long)line.Max(p => p.X))));
                        }
                    }
                }
                else if (midi_file_ != null)
                {
                    LoadNotes();
                    if (notes_.Count > 0)
                    {
                        // The latest note end, not the last note's end, since a later-starting
                        // note can finish sooner.
                        width = GetX(notes_.Max(n => n.Item2));
                    }
                }
            }
            Height = height;
            Width = width;
            InvalidateVisual();
            return width;
        }

        private void LoadNotes()
        {
            if (notes_file_ == midi_file_)
            {
                return;
            }
            notes_file_ = midi_file_;
            notes_.Clear();
            TempoMap tempo_map = midi_file_.GetTempoMap();
            foreach (Note note in midi_file_.GetNotes())
            {
                TimeSpan start = TimeConverter.ConvertTo<MetricTimeSpan>(note.Time, tempo_map);
                // The end is converted as an absolute time rather than converting the length, so
                // tempo changes inside a note count toward its duration.
                TimeSpan end = TimeConverter.ConvertTo<MetricTimeSpan>(note.Time + note.Length, tempo_map);
                // The pitch is cast through byte to get its numeric value, 0 to 127.
                notes_.Add(Tuple.Create(start, end, (int)(byte)note.NoteNumber));
            }
            if (notes_.Count > 0)
            {
                min_note_ = notes_.Min(n => n.Item3);
                max_note_ = notes_.Max(n => n.Item3);
            }
        }

        protected override void OnRender(DrawingContext drawingContext)
        {
            base.OnRender(drawingContext);
            // 透明背景使整个区域都能接收鼠标拖动
            drawingContext.DrawRectangle(Brushes.Transparent, null, new Rect(0, 0, ActualWidth, ActualHeight));
            if (GridModel == null)
            {
                return;
            }
            if (Lines != null)
            {
                foreach (PointCollection line in Lines)
                {
                    if (line.Count <= 0)
                    {
                        continue;
                    }
                    StreamGeometry geometry = new StreamGeometry();
                    using (StreamGeometryContext context = geometry.Open())
                    {
                        // The figure is filled and closed, and no pen is passed to DrawGeometry,
                        // so each outline shows as a filled shape with no stroke.
                        context.BeginFigure(ToView(line[0]), true, true);
                        context.PolyLineTo(line.Skip(1).Select(ToView).ToList(), true, false);
                    }
                    // A frozen geometry can no longer change, so WPF need not track it for changes
                    // while drawing.
                    geometry.Freeze();
                    drawingContext.DrawGeometry(wave_brush_, null, geometry);
                }
            }
            else if (midi_file_ != null)
            {
                LoadNotes();
                // One row per pitch in the file's range: notes spanning 60 to 71 give 12 rows, so
                // at 120 pixels high each row is 10 and pitch 71 sits at top 0, pitch 60 at 110.
                double row_height = ActualHeight / (max_note_ - min_note_ + 1);
                foreach (var note in notes_)
                {
                    double left = GetX(note.Item1);
                    double top = (max_note_ - note.Item3) * row_height;
                    drawingContext.DrawRectangle(note_brush_, null,
                        new Rect(left, top, Math.Max(GetX(note.Item2) - left, 1), Math.Max(row_height, 1)));
                }
            }
        }

        private Point ToView(Point pt)
        {
            // Only Y is scaled here; X goes through GetX like every other time.
            return new Point(GetX(TimeSpan.FromTicks((long)pt.X)), pt.Y * scale_y);
        }
    }
}
