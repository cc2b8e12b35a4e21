/*
 * Draws pitch curves for singer tracks on a WPF canvas as two overlaid Skia path elements: a
 * dashed grey line for the original pitch and a white line for the edited result. Per-track state
 * lives in m_tones, keyed by track ID, and only the entry named by current_singer is drawn. Model
 * updates enter through TrackChange and ToneChanged. User edits enter through AddCurrentPoint and
 * ErasePoint, are spliced into final_points, and are written back to the model. Stored points are
 * unscaled canvas coordinates, so input is divided by the current scale. The Get/Finallist methods
 * convert between the curve and tone values sampled every 10 ms.
 */
using Melanchall.DryWetMidi.Interaction;
using SkiaSharp;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Shapes;
using System.Windows.Threading;

namespace dalroren.components
{
    public class MusicGridTone : System.Windows.Controls.Canvas
    {
        public dalroren.model.MusicGridModel model { get; set; }
        private string current_singer;
        /// <summary>
        /// Set only while this control pushes an edit to the model, so any TrackChange call made
        /// during that push returns early instead of overwriting the state being saved.
        /// </summary>
        private bool change_self = false;

        Path m_origin_path = new Path();
        Path m_path = new Path();
        /// <summary>
        /// Per-track curve data keyed by track ID; a SortedList so keys can be read by index while
        /// scanning.
        /// </summary>
        SortedList<string, ToneInfo> m_tones = new SortedList<string, ToneInfo>();


        /// <summary>
        /// Current zoom factors; screen coordinates from input are divided by these before they are
        /// stored.
        /// </summary>
        double scale_x_ = 1;
        double scale_y_ = 1;

        dalroren.CommonControl.SkiaPathElement m_origin = new dalroren.CommonControl.SkiaPathElement();
        dalroren.CommonControl.SkiaPathElement m_final = new dalroren.CommonControl.SkiaPathElement();

        public MusicGridTone()
        {
            m_origin.Paint = new SKPaint
            {
                Color = new SkiaSharp.SKColor(135,135,135),
                StrokeWidth = 2,
                Style = SKPaintStyle.Fill,
                PathEffect =  SKPathEffect.CreateDash(new float[] { 4, 4 }, 0),
                IsAntialias = true,
            };
            // Added before m_final, so the edited line is drawn on top of the original one.
            this.Children.Add(m_origin);

            m_final.Paint = new SKPaint
            {
                Color = new SKColor(255, 255, 255),
                StrokeWidth = 2,
                Style = SKPaintStyle.Fill,
                IsAntialias = true,
            };
            this.Children.Add(m_final);
        }

        /// <summary>
        /// Returns true when the currently shown track no longer exists in the given list, so the
        /// caller can change the selection.
        /// </summary>
        public bool TrackChange(List<SingerTrack> tracks) 
        {
            bool remove_cur = false;
            if(change_self) 
            {
                return remove_cur;
            }

            remove_cur = CheckRomoveSinger(tracks);
            foreach (SingerTrack track in tracks)
            {
                if(track.Tone != null)
                {
                    ToneChanged(track.TrackID, track.Tone.Modifys, track.Tone.Origins, track.Tone.ModifyRanges);
                }
                else
                {
                    ToneChanged(track.TrackID, null, null, null);

                }
            }

            return remove_cur;
        }
        /// <summary>
        /// Collects missing keys first and removes them afterwards, because removing inside the
        /// index loop would shift the remaining keys. A key is missing when no track in the list
        /// has that TrackID.
        /// </summary>
        private bool CheckRomoveSinger(List<SingerTrack> tracks) 
        {
            bool remove_cur = false;
            List<string> remove_singers = new List<string>();
            for (int i = 0; i < m_tones.Count; i++)
            {
                string singer = m_tones.Keys[i];
                bool exist = false;
                foreach (SingerTrack track in tracks)
                {
                    if(singer == track.TrackID)
                    {
                        exist = true;
                        break;
                    }
                }
                if (!exist)
                {
                    remove_singers.Add(singer);
                }
            }
            foreach (string singer in remove_singers)
            {
                if(singer == current_singer) 
                {
                    remove_cur = true;
                }

                m_tones.Remove(singer);
            }

            return remove_cur;
        }

        /// <summary>
        /// Both elements share the rectangle and top-left position, so the two curves stay aligned.
        /// </summary>
        public void SetRenderRect(Rect rect)
        {
            m_final.SetRenderRect(rect);
            m_origin.SetRenderRect(rect);
            Canvas.SetLeft(m_final, rect.X);
            Canvas.SetTop(m_final, rect.Y);
            Canvas.SetLeft(m_origin, rect.X);
            Canvas.SetTop(m_origin, rect.Y);
        }

        /// <summary>
        /// Modify points and ranges are always cleared, so null arguments erase edits. Origin
        /// points are replaced only when origins is non-null, so a null keeps the previous original
        /// curve. Only the current track is redrawn.
        /// </summary>
        private void ToneChanged(string singer, SortedList<double, double> modifies, SortedList<double, double> origins, SortedList<double, double> ranges)
        {
            if (!m_tones.ContainsKey(singer))
            {
                m_tones.Add(singer, new ToneInfo());
            }

            ToneInfo ti = m_tones[singer];

            ti.modify_points.Clear();
            ti.modify_ranges.Clear();
            if(modifies != null)
            {
                foreach (KeyValuePair<double,  double> pair in modifies)
                {
                    ti.modify_points.Add(pair.Key, pair.Value);
                }
            }
            

            if (origins != null)
            {
                ti.origin_points.Clear();
                foreach (KeyValuePair<double, double> pair in origins)
                {
                    ti.origin_points.Add(pair.Key, pair.Value);
                }
            }

            if (ranges != null)
            {

                foreach (KeyValuePair<double, double> pair in ranges)
                {
                    ti.modify_ranges.Add(pair.Key, pair.Value);
                }
            }

            if (current_singer == singer)
            {
                RebuildFinalLine(ti);
                DrawLine(m_origin, ti.origin_points);
            }
        }

        /// <summary>
        /// Rebuilds the edited curve from scratch by copying the original curve. The geometry is
        /// refreshed from this plain copy before AddModifyPoints, whose splicing samples the
        /// existing curve through Tone_GetY. It is refreshed again afterwards so later lookups see
        /// the spliced result.
        /// </summary>
        private void RebuildFinalLine(ToneInfo ti) 
        {
            ti.final_points.Clear();
            foreach (KeyValuePair<double, double> pair in ti.origin_points)
            {
                ti.final_points.Add(pair.Key, pair.Value);
            }
            FreshPath(ti.m_origin_pg, ti.origin_points);

            // 刷新曲线
            FreshPath(ti.m_pg, ti.final_points);
            ti.FreshGeometry();

            AddModifyPoints(ti);

            // 刷新曲线
            FreshPath(ti.m_pg, ti.final_points);
            ti.FreshGeometry();

            DrawLine(m_final, ti.final_points);
        }

        /// <summary>
        /// Rebuilds modify_points as every final-curve point whose X lies inside a modify range.
        /// Points from the original curve that fall inside a range count as edits too.
        /// </summary>
        private void MergePoint(ToneInfo ti) 
        {
            ti.modify_points.Clear();
            for (int i = 0; i < ti.final_points.Count; i++)
            {
                double d = ti.final_points.Keys[i];

                if(ti.InRange(d)) 
                {
                    ti.modify_points.Add(d, ti.final_points.Values[i]);
                }
            }
        }

        /// <summary>
        /// An empty name clears the selection and returns true without touching m_tones. Otherwise
        /// the entry is created if needed, made current, both lines are redrawn, and the method
        /// returns false.
        /// </summary>
        public bool InitSinger(string singer)
        {
            if(singer == "") 
            {
                current_singer = singer; 
                return true;
            }

            if(!m_tones.ContainsKey(singer)) 
            {
                m_tones.Add(singer, new ToneInfo());
            }
            current_singer = singer;
            ToneInfo ti = m_tones[singer];
            DrawLine(m_origin, ti.origin_points);

            DrawFinalLine(ti);

            return false;
        }

        /// <summary>
        /// InitSinger draws the old state first. An empty list returns after that, leaving the
        /// previous curve in place.
        /// </summary>
        public void InitOriginPoints(string singer, SortedList<double, double> time_points) 
        {
            if(singer == "")
            {
                current_singer = singer;
                return;
            }
            InitSinger(singer);
            if (time_points.Count <= 0)
                return;

            ToneInfo ti = m_tones[singer];
            // Both curves are rebuilt from the new data, so earlier splices in final_points are
            // lost and are reapplied from modify_points below.
            ti.origin_points.Clear();
            ti.final_points.Clear();

            for (int i = 0; i < time_points.Count; i++)
            {
                double time = time_points.Keys[i];
                double pitch = time_points.Values[i];

                // Pads the curve to X = 0 with the first pitch. For example, a first sample at x =
                // 40 with y = 300 also gets a point at (0, 300).
                if(i == 0 && time > 0) 
                {
                    ti.origin_points.Add(0, pitch);
                    ti.final_points.Add(0, pitch);
                }
                ti.origin_points.Add(time, pitch);
                ti.final_points.Add(time, pitch);
            }
            // Extends the last pitch to the control's current width so the line reaches the right
            // edge.
            ti.origin_points.Add(ActualWidth, time_points.Values[time_points.Count - 1]);
            ti.final_points.Add(ActualWidth, time_points.Values[time_points.Count - 1]);

            FreshPath(ti.m_origin_pg, ti.origin_points);
            FreshPath(ti.m_pg, ti.final_points);
            ti.FreshGeometry();

            if (ti.modify_points.Count > 0)
            {
                AddModifyPoints(ti);
            }

            FreshPath(ti.m_pg, ti.final_points);
            ti.FreshGeometry();

            DrawLine(m_origin, ti.origin_points);

            DrawFinalLine(ti);
        }

        /// <summary>
        /// Walks the modify ranges (key = start X, value = end X) with one index into modify_points
        /// that is shared across ranges, so ranges must be sorted and not overlapping. For example,
        /// ranges {10:20, 30:40} with points at 5, 12, 18 and 35: the first range skips 5, takes 12
        /// and 18, and stops at 35; the second range takes 35. Each group is spliced with
        /// FreshCurrentPoint, which ignores groups with fewer than two points.
        /// </summary>
        private void AddModifyPoints(ToneInfo ti) 
        {
            int index = 0;
            for (int i = 0; i < ti.modify_ranges.Count; i++)
            {
                double st = ti.modify_ranges.Keys[i];
                double sd = ti.modify_ranges.Values[i];
                SortedList<double, double> new_points = new SortedList<double, double>();

                for (; index < ti.modify_points.Count; index++)
                {
                    if (ti.modify_points.Keys[index] > sd)
                        break;

                    if (ti.modify_points.Keys[index] >= st &&
                        ti.modify_points.Keys[index] <= sd)
                    {
                        new_points.Add(ti.modify_points.Keys[index], ti.modify_points.Values[index]);
                    }
                }
                FreshCurrentPoint(new_points);
            }
        }

        /// <summary>
        /// Points arrive in screen coordinates and must have distinct X after scaling, because
        /// SortedList.Add rejects duplicate keys.
        /// </summary>
        public void AddCurrentPoint(List<Point> new_points, bool autoMoveBeatItem)
        {
            if(new_points.Count <= 0 || string.IsNullOrEmpty(current_singer)) 
            {
                return;
            }

            SortedList<double, double> current = new SortedList<double, double>();
            foreach (Point point in new_points)
            {
                Point p = new Point(point.X/ scale_x_, point.Y/ scale_y_);
                current.Add(p.X, p.Y);
            }

            ToneInfo ti = m_tones[current_singer];

            // 刷新当前记录的点
            FreshCurrentPoint(current);

            // 刷新曲线
            FreshPath(ti.m_pg, ti.final_points);
            // The new range spans the first to the last drawn X. MergePoint then recollects every
            // final point inside all ranges.
            ti.AddRange(current.Keys[0], current.Keys[current.Count - 1]);
            MergePoint(ti);
            ti.FreshGeometry();
            DrawFinalLine(ti);

            if (this.model != null)
            {
                // change_self guards the model callback for the duration of this push.
                change_self = true;
                this.model.ToneChanged(current_singer, ti.modify_points, ti.modify_ranges);
                change_self = false;
            }

            if (autoMoveBeatItem)
            {
                // The beat-item move uses the raw screen X of the stroke, not the unscaled values.
                var firstm = new_points[0];
                var lastm = new_points[new_points.Count-1];
                this.model.AutoMoveBeatItemToTone(firstm.X, lastm.X, ti.final_points);
            }
        }

        /// <summary>
        /// Erasing removes the range, drops modify points outside the remaining ranges, then
        /// rebuilds the final curve from the original plus the surviving edits.
        /// </summary>
        public void ErasePoint(double start, double end, bool autoMoveBeatItem)
        {
            if (start >= end || string.IsNullOrEmpty(current_singer))
            {
                return;
            }

            double st = start / scale_x_;
            double sd = end / scale_x_;

            ToneInfo ti = m_tones[current_singer];

            ti.RemoveRange(st, sd);
            MergePoint(ti);
            RebuildFinalLine(ti);

            if (this.model != null)
            {
                change_self = true;
                this.model.ToneChanged(current_singer, ti.modify_points, ti.modify_ranges);
                change_self = false;
            }

            if (autoMoveBeatItem)
            {
                this.model.AutoMoveBeatItemToTone(start,end, ti.final_points);
            }
        }

        /// <summary>
        /// Returns the live list, not a copy, so changes made by the caller alter the stored curve.
        /// </summary>
        public SortedList<double, double> GetSelectFinalPoint() 
        {
            if(string.IsNullOrEmpty( current_singer) || ! m_tones.ContainsKey(current_singer)) 
            {
                return null;
            }
            return m_tones[current_singer].final_points;
        }

        /// <summary>
        /// Splices a stroke into final_points: it replaces the endpoints, adds anchors just outside
        /// them, deletes everything in between, then inserts the interior stroke points. Example:
        /// final keys 0, 50, 100, 200 and stroke 80, 90, 120 give anchors at 79 and 121 (their
        /// neighbours 50 and 200 are more than 1 away), remove 100, and add 90, for 0, 50, 79, 80,
        /// 90, 120, 121, 200.
        /// </summary>
        private void FreshCurrentPoint(SortedList<double, double> new_points)
        {
            if (new_points.Count < 2)
            {
                return;
            }
            ToneInfo ti = m_tones[current_singer];

            double first_pos = new_points.Keys[0];
            double last_pos = new_points.Keys[new_points.Count - 1];
            //先重新组织完整，方便排查
            if (ti.final_points.ContainsKey(first_pos))
            {
                ti.final_points.Remove(first_pos);
            }

            if (ti.final_points.ContainsKey(last_pos))
            {
                ti.final_points.Remove(last_pos);
            }

            ti.final_points.Add(first_pos, new_points.Values[0]);
            int index = ti.final_points.IndexOfKey(first_pos);

            // The anchor one unit before the stroke keeps the old curve's height there, so the
            // segment from the previous point does not slope straight to the new start. Tone_GetY
            // returns 0 when it finds nothing, so only positive values are used.
            if (index > 0 && ti.final_points.Keys[index - 1] < first_pos - 1) 
            {
                double first_last = Tone_GetY(current_singer, first_pos - 1);
                if (first_last > 0)
                {
                    ti.final_points.Add(first_pos - 1, first_last);
                }
            }


            ti.final_points.Add(last_pos, new_points.Values[new_points.Count - 1]);
            index = ti.final_points.IndexOfKey(last_pos);

            if (index < ti.final_points.Count - 1 && ti.final_points.Keys[index + 1] > last_pos + 1)
            {
                double last_next = Tone_GetY(current_singer, last_pos + 1);
                if (last_next > 0)
                {
                    ti.final_points.Add(last_pos + 1, last_next);
                }
            }

            //开始删除除头尾外的相等数据
            List<double> keys = new List<double>();
            // Deletes strictly between the two endpoints, including any anchors or stale points
            // inside the stroke span.
            for (int i = ti.final_points.IndexOfKey(first_pos) + 1; i < ti.final_points.IndexOfKey(last_pos); i++)
            {
                keys.Add(ti.final_points.Keys[i]);
            }
            foreach (double key in keys)
            {
                ti.final_points.Remove(key);
            }

            //处理楞数据
            for (int i = 1; i < new_points.Count - 1; i++)
            {
                ti.final_points.Add(new_points.Keys[i], new_points.Values[i]);
            }
        }

        /// <summary>
        /// Builds one open figure that starts at the first point and has a line segment to every
        /// point, including a zero-length first segment. An empty list leaves the geometry empty.
        /// </summary>
        private void FreshPath(PathGeometry pg, SortedList<double, double> points) 
        {
            pg.Clear();
            
            if(points.Count <= 0) 
            {
                return;
            }

            PathFigure pf = new PathFigure();
            pf.StartPoint = new Point(points.Keys[0], points.Values[0]);

            PathSegmentCollection psc = new PathSegmentCollection();
            foreach (var point in points)
            {
                Point p = new Point(point.Key, point.Value);
                LineSegment ls = new LineSegment();
                ls.Point = p;
                ls.IsSmoothJoin = true;
                psc.Add(ls);
            }
            pf.Segments = psc;
            pf.IsClosed = false;

            pg.Figures.Add(pf);
        }

        /// <summary>
        /// With an original curve, the whole final curve is drawn as one polyline. Without one,
        /// only the edited ranges exist, so each range becomes its own polyline and gaps between
        /// ranges are not bridged. A range with no points adds an empty array.
        /// </summary>
        private void DrawFinalLine(ToneInfo ti)
        {
            if (ti.origin_points.Count > 0)
            {
                DrawLine(m_final, ti.final_points);
                return;
            }

            List<SKPoint[]> datalist = new List<SKPoint[]>();
            int index = 0;
            for (int i = 0; i < ti.modify_ranges.Count; i++)
            {
                double st = ti.modify_ranges.Keys[i];
                double sd = ti.modify_ranges.Values[i];
                SortedList<double, double> new_points = new SortedList<double, double>();

                for (; index < ti.modify_points.Count; index++)
                {
                    if (ti.modify_points.Keys[index] > sd)
                        break;

                    if (ti.modify_points.Keys[index] >= st &&
                        ti.modify_points.Keys[index] <= sd)
                    {
                        new_points.Add(ti.modify_points.Keys[index], ti.modify_points.Values[index]);
                    }
                }
                datalist.Add(new_points.Select(pos => new SKPoint((float)pos.Key, (float)pos.Value)).ToArray());
            }
            m_final.Points = datalist;
        }


        /// <summary>
        /// An empty list sets Points to null, which clears that line.
        /// </summary>
        private void DrawLine(dalroren.CommonControl.SkiaPathElement pg, SortedList<double, double> points)
        {
            if(points.Count <= 0) 
            {
                pg.Points = null;
                return;
            }

            List<SKPoint[]> datalist = new List<SKPoint[]>();
            datalist.Add(points.Select(pos => new SKPoint((float)pos.Key, (float)pos.Value)).ToArray());
            pg.Points = datalist;
        }

        /// <summary>
        /// Stored points stay unscaled. The Skia elements apply the scale when drawing, and the
        /// saved factors convert later input.
        /// </summary>
        public void ChangeScale(double scaleX, double scaleY) 
        {
            scale_x_ = scaleX;
            scale_y_ = scaleY;
            m_origin.ScaleX = scaleX;
            m_final.ScaleX = scaleX;
            m_origin.ScaleY = scaleY;
            m_final.ScaleY = scaleY;
        }



        /// <summary>
        /// The singer must already be in m_tones, or the indexer throws. Returns the Y of the first
        /// hit on the geometry at x, or 0 when there is none.
        /// </summary>
        private double Tone_GetY(string singer, double x) 
        {
            ToneInfo ti = m_tones[singer];
            double y = 0; 

            var f_pos = ti.geometry_help.GetPointsOnPath(x);
            if(f_pos.Count > 0) 
            {
                y = f_pos[0].Y;
            }
            return y;
        }


        /// <summary>
        /// Maps a tone to a row centre. For example, MaxKeys 88, MinEditHeight 10 and tone 60 give
        /// (88 - 60 + 0.5) * 10 = 285.
        /// </summary>
        public double ToneToY(double tone) 
        {
            if(this.model == null) 
            {
                return 0;
            }
            return (model.MaxKeys - tone + 0.5) * model.MinEditHeight;
        }

        /// <summary>
        /// Inverse of ToneToY: 88 + 0.5 - 285 / 10 = 60 for the same values. Results below 0 are
        /// clamped to 0.
        /// </summary>
        private double YToTone(double y) 
        {
            if (this.model == null)
            {
                return 0;
            }
            double tone = model.MaxKeys + 0.5 - y / model.MinEditHeight;
            if (tone < 0)
            {
                tone = 0;
            }
            return tone;
        }

        /// <summary>
        /// Keys are read as milliseconds, truncated to whole values, and converted to microseconds
        /// for MetricTimeSpan. Dividing by the model's scale gives the unscaled X used by stored
        /// points.
        /// </summary>
        public void SetOriginPoints(string singer, SortedList<double, double> points) 
        {
            SortedList<double, double> target_points = new SortedList<double, double>();
            foreach (KeyValuePair<double, double> pair in points)
            {
                MetricTimeSpan span = new MetricTimeSpan((long)pair.Key * 1000);
                double x = model.GetXPos(span) / model.scale_x_;
                double y = ToneToY(pair.Value);
                target_points.Add(x, y);
            }

            InitOriginPoints(singer, target_points);
        }

        /// <summary>
        /// Samples the curve every 10 ms from start to end inclusive and turns Y back into a tone
        /// rounded to two decimals. For example, start 0 and end 25 sample 0, 10 and 20. Returns an
        /// empty list when the track is unknown or its curve has no path points.
        /// </summary>
        private SortedList<double, double> MakeSingerPoints(string singer, long start, long end) 
        {
            SortedList<double, double> singer_tone_data = new SortedList<double, double>();

            if (!m_tones.ContainsKey(singer))
            {
                return singer_tone_data;
            }

            if (m_tones[singer].geometry_help.GetPathPoints().Count <= 0)
            {
                return singer_tone_data;
            }

            for (long i = start; i <= end; i += 10)
            {
                MetricTimeSpan span = new MetricTimeSpan(i * 1000);
                double x = model.GetXPos(span) / model.scale_x_;
                double y = Tone_GetY(singer, x);
                double tone = YToTone(y);
                singer_tone_data.Add(x, Math.Round(tone, 2));
            }
            return singer_tone_data;
        }

        /// <summary>
        /// Only singers with at least one location item are included. Sampling runs from 0 to the
        /// time at the right edge of the last item.
        /// </summary>
        public SortedList<string, SortedList<double, double>> GetTonesFinallist()
        {
            SortedList<string, SortedList<double, double>>  tone_points = new SortedList<string, SortedList<double, double>>();
            var singers = this.model.GetSingerList();
            for (int i = 0; i < singers.Count; i++)
            {
                string singer = singers.Keys[i];
                long end_time = 0;
                if (singers.Values[i].location_list.Count > 0)
                {
                    var last_item = singers.Values[i].location_list.Values[singers.Values[i].location_list.Count - 1];
                    end_time = (long)this.model.GetLocateTime(last_item.current_rect.Right).TotalMilliseconds;

                    SortedList<double, double> values = MakeSingerPoints(singer, 0, end_time);
                    tone_points.Add(singer, values);
                }
            }
            return tone_points;
        }

        /// <summary>
        /// Same as the other overload but over the given window; singers without location items are
        /// still skipped.
        /// </summary>
        public SortedList<string, SortedList<double, double>> GetTonesFinallist(TimeSpan start, TimeSpan end)
        {
            SortedList<string, SortedList<double, double>> tone_points = new SortedList<string, SortedList<double, double>>();
            var singers = this.model.GetSingerList();
            for (int i = 0; i < singers.Count; i++)
            {
                string singer = singers.Keys[i];


                if (singers.Values[i].location_list.Count > 0)
                {
                    SortedList<double, double> values = MakeSingerPoints(singer, (long)start.TotalMilliseconds, (long)end.TotalMilliseconds);
                    tone_points.Add(singer, values);
                }
            }
            return tone_points;
        }

        /// <summary>
        /// Input is one tone per 10 ms step. A negative value marks an unedited gap, which closes
        /// the current range at the X of that negative sample. Example: [60, 61, -1, 62] gives
        /// modifies at x0, x1 and x3, a range (0, x2) closed by the gap, and a final range (x3, x3)
        /// closed after the loop. A leading negative adds no range, and the first range always
        /// starts at 0.
        /// </summary>
        public void FinallistToTonePoints(List<double> points, out SortedList<double, double> modifies, out SortedList<double, double> modify_range) 
        {
            modifies = new SortedList<double, double>();
            modify_range = new SortedList<double, double>();
            if (points == null)
            {
                return;
            }
            bool last_modify = false;
            double first_range = 0;
            for (int m = 0; m < points.Count; m++)
            {
                long index_timespan = m * 10 * 1000;
                MetricTimeSpan span = new MetricTimeSpan(index_timespan);
                double x = model.GetXPos(span) / model.scale_x_;
                double y = ToneToY(points[m]);
                if (points[m] < 0)
                {
                    if (!last_modify && m > 0)
                    {
                        modify_range.Add(first_range, x);
                    }
                    last_modify = true;
                    continue;
                }
                else
                {
                    if (last_modify)
                    {
                        first_range = x;
                        last_modify = false;
                    }
                }
                // The indexer is used here, so two samples mapping to the same X overwrite each
                // other instead of throwing.
                modifies[x] = y;
            }

            if (!last_modify && modifies.Count > 0)
            {
                modify_range.Add(first_range, modifies.Keys[modifies.Keys.Count - 1]);
            }
        }

        /// <summary>
        /// Reads the original curve, not the edited one. Screen X is unscaled for the lookup and
        /// the resulting Y is scaled back. Returns 0 when there is no current track or no hit.
        /// </summary>
        public double GetY(double x) 
        {
            if (current_singer == null || !m_tones.ContainsKey(current_singer)) 
            {
                return 0;
            }
            var p = m_tones[current_singer].origin_geometry_help.GetPointsOnPath(x / scale_x_);
            if(p.Count > 0) 
            {
                return p[0].Y * scale_y_;
            }

            return 0;
        }
    }
}
