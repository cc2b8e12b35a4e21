/*
 * Edits a per-track curve of (tick, value) points as draggable ellipses on the edit canvas, where
 * value runs from 0 at the bottom margin to 2 at the top margin. The ellipse list is the working
 * copy: FreshData and InitData rebuild it from the selected singer's volume map, or from the MIDI
 * control map chosen by map_key, and clicks, drags and deletes then change it. FreshPath sorts the
 * ellipses and redraws the filled outline, and FreshPoint turns their centers back into a new
 * VolumeMap on the model. FreshPath must therefore run before FreshPoint so the points written
 * back are sorted and de-duplicated. In velocity mode the curve is emptied and the VelocityCanvas
 * child takes over, while OnRender paints the background and beat grid only inside renderRect.
 */
using Melanchall.DryWetMidi.Core;
using Melanchall.DryWetMidi.Interaction;
using dalroren.model;
using dalroren.MidiControl;
using dalroren.Statistics;
using dalroren.utility;
using System;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Shapes;

namespace dalroren.components
{
    /// <summary>
    /// VolumeEditer.xaml 的交互逻辑
    /// </summary>
    public partial class VolumeEditer : UserControl
    {
        /// <summary>
        /// Callback type run after the user adds, moves or deletes a point.
        /// </summary>
        public delegate void ModifyPoint();
        /// <summary>
        /// Callback type run at the end of every FreshPath, after the outline geometry is rebuilt.
        /// </summary>
        public delegate void FreshDraw();
        /// <summary>
        /// Callback type run with the new control number when AddControlChange switches map_key.
        /// </summary>
        public delegate void FreshControl(byte control_num);


        public FreshDraw freshDraw = null;
        public ModifyPoint modifyPoint = null;
        public FreshControl freshControl = null;

        /// <summary>
        /// Holds one tiny dot geometry per point, redrawn by FreshPath and stroked by m_point_path.
        /// </summary>
        private GeometryGroup m_geometry_group = new GeometryGroup();
        private Path m_point_path = new Path();

        /// <summary>
        /// The closed polygon under the curve, filled with the singer color and stroked by m_path.
        /// </summary>
        private PathGeometry m_pg = new PathGeometry();
        private Path m_path = new Path();

        /// <summary>
        /// The ellipse being dragged; set on mouse down with capture, cleared on release.
        /// </summary>
        private Ellipse select_ellipse = null;
        private List<Ellipse> ellipseList = new List<Ellipse>();
        private MusicGridModel model;
        /// <summary>
        /// Control number used as the key into control_list for non-singer tracks.
        /// </summary>
        private byte map_key = 0;

        private double scale_x_ = 1;
        private double scale_y_ = 1;

        /// <summary>
        /// Vertical padding in pixels, so points at value 0 or 2 stay fully inside the canvas.
        /// </summary>
        private double margin = 6;

        private ContextMenu elMenu = new ContextMenu();


        /// <summary>
        /// Horizontal window where OnRender draws grid lines. It starts as Rect.Empty, whose width
        /// is negative infinity, so the first SetRenderRect call always rebuilds it.
        /// </summary>
        Rect renderRect = Rect.Empty;
        public VolumeEditer()
        {
            InitializeComponent();
            // m_path draws the area under the curve; m_point_path draws the point markers above
            // it.
            m_path.Stroke = new SolidColorBrush(Color.FromArgb(0xFF, 0x87, 0x87, 0x87));
            m_path.StrokeThickness = 1;
            m_path.Fill = new SolidColorBrush(Color.FromArgb(0x20, 0x00, 0x00, 0x00));
            m_path.Data = m_pg;
            edit.Children.Add(m_path);

            m_point_path.Stroke = Brushes.White;
            m_point_path.StrokeThickness = 2;
            m_point_path.Data = m_geometry_group;
            edit.Children.Add(m_point_path);

            // One context menu is shared by every ellipse, so Del_Click finds the clicked ellipse
            // through the menu's placement target.
            elMenu.SetValue(StyleProperty, Application.Current.Resources["ContextMenuStyle"]);
            MenuItem del = new MenuItem() { Header = "删除" };
            del.SetValue(StyleProperty, Application.Current.Resources["dalroren.MenuItem"]);
            del.Click += Del_Click;
            elMenu.Items.Add(del);
        }


        private void Del_Click(object sender, RoutedEventArgs e)
        {
            // The MenuItem's logical parent is the shared ContextMenu, and its placement target is
            // the ellipse that was right-clicked.
            Ellipse el = ContextMenuService.GetPlacementTarget(LogicalTreeHelper.GetParent(sender as MenuItem)) as Ellipse;
            if (el == null)
            {
                return;
            }

            DelEllip(el);

        }

        /// <summary>
        /// Removes a point, redraws, writes the remaining points back to the model, then notifies
        /// the owner. Redrawing first keeps the list sorted before FreshPoint reads it.
        /// </summary>
        private void DelEllip(Ellipse el)
        {
            ellipseList.Remove(el);
            edit.Children.Remove(el);
            FreshPath();
            FreshPoint();
            if (modifyPoint != null)
            {
                modifyPoint.Invoke();
            }
        }
        public void SetModel(MusicGridModel m)
        {
            model = m;
            // The velocity child canvas shares the same model.
            this.VelocityCanvas.SetModel(m);
        }


        private void CLearEllipse()
        {
            foreach (Ellipse ellipse in ellipseList)
            {
                edit.Children.Remove(ellipse);
            }
            ellipseList.Clear();
        }

        private bool velocityMode=false;
        private double GetY(double volume)
        {
            double h = edit.ActualHeight;
            // Maps value 0..2 onto the height inside the margins. With h=106 and margin 6, value 0
            // gives 100, value 1 gives 53 (h/2) and value 2 gives 6.
            return h - margin - (h - 2 * margin) * volume / 2;
        }

        private double GetVolume(double y)
        {
            double h = edit.ActualHeight;
            // Inverse of GetY: with h=106 and margin 6, y=53 gives 2*(106-53-6)/94 = 1.
            return 2 * (h - y - margin) / (h - 2 * margin);
        }


        /// <summary>
        /// Adds an ellipse of radius 5 centered on pos and appends it to the end of ellipseList.
        /// Only Y is clamped, to the margins, so the value stays within 0..2.
        /// </summary>
        private void CreateEllipse(Point pos)
        {

            double radius = 5;
            Ellipse ellipse = new Ellipse();
            ellipse.MouseEnter += El_MouseEnter;
            ellipse.MouseLeave += El_MouseLeave;
            ellipse.MouseLeftButtonDown += El_MouseLeftButtonDown;
            ellipse.PreviewMouseLeftButtonUp += El_PreviewMouseLeftButtonUp;
            ellipse.MouseMove += El_MouseMove;
            ellipse.Width = radius * 2;
            ellipse.Height = radius * 2;
            ellipse.Stroke = Brushes.White;
            ellipse.StrokeThickness = 2;
            ellipse.Fill = Brushes.Transparent;
            ellipse.ContextMenu = elMenu;
            Panel.SetZIndex(ellipse, 10);
            edit.Children.Add(ellipse);
            double y = Math.Min(Math.Max(pos.Y, margin), edit.ActualHeight - margin);
            Canvas.SetLeft(ellipse, pos.X - radius);
            Canvas.SetTop(ellipse, y - radius);
            ellipseList.Add(ellipse);
        }

        /// <summary>
        /// Rebuilds the ellipses from model points (tick, value); a null list leaves no ellipses.
        /// It does nothing in velocity mode, so FreshData cannot repopulate the curve there.
        /// </summary>
        private void InitData(List<Point> points)
        {
            if (velocityMode)
            {
                return;
            }
            CLearEllipse();
            SingerItem item = model.GetSelectedSinger();
            if (item == null)
            {
                return;
            }
            if (points != null)
            {
                foreach (Point point in points)
                {
                    // On singer tracks the point at tick 0 with value 1 is skipped. That is the
                    // default level, which FreshPath already draws as the starting line at h/2.
                    if (item.type == TrackType.Singer && point.X == 0 && point.Y == 1)
                    {
                        continue;
                    }
                    double x = model.GetTimeX((long)point.X);
                    double y = GetY(point.Y);
                    Point pos = new Point(x, y);
                    CreateEllipse(pos);
                }
            }
            FreshPath();
        }

        public void ResetControlKey(byte key)
        {
            map_key = key;
            FreshData();
        }

        /// <summary>
        /// Reloads the velocity canvas and the curve for the selected track. Singer tracks read
        /// volume_list; other tracks read control_list[map_key], or show no points when that
        /// control has no entry.
        /// </summary>
        public void FreshData()
        {
            VelocityCanvas.FreshData();
            byte key = map_key;
            if (model == null)
            {
                return;
            }
            SingerItem singer = model.GetSelectedSinger();
            if (singer == null)
            {
                CLearEllipse();
                FreshPath();
                return;
            }
            List<Point> points = null;
            if (singer.type == TrackType.Singer)
            {
                points = singer.volume_list.VolumePoints;
            }
            else if (singer != null && singer.control_list.ContainsKey(key))
            {
                points = singer.control_list[key].VolumePoints;
            }
            InitData(points);
        }

        /// <summary>
        /// Falls back to a fixed red when no track is selected.
        /// </summary>
        private Color GetSingerColor()
        {
            if (model != null && model.GetSelectedSinger() != null)
            {
                return LyricEdit.converToColor(model.GetSelectedSinger().color);
            }
            return Color.FromArgb(0xFF, 0xC4, 0x45, 0x48);
        }




        /// <summary>
        /// Writes the ellipse centers back to the selected track as (tick, value) points, in the
        /// current list order.
        /// </summary>
        private void FreshPoint()
        {
            if (model == null)
            {
                return;
            }
            SingerItem singer = model.GetSelectedSinger();
            if (singer == null)
            {
                return;
            }
            List<Point> list = new List<Point>();
            // With no ellipses, the stored data is cleared instead: a singer's volume map is
            // replaced by an empty one, and a MIDI track's entry for map_key is removed. The model
            // is refreshed only when something actually changed.
            if (ellipseList.Count == 0)
            {
                if (singer.type == TrackType.Singer)
                {
                    if (singer.volume_list.VolumePoints.Count > 0)
                    {
                        singer.volume_list = new VolumeMap(list, LinePointHelp.LineType.line);
                        model.FreshVolumeMap();
                    }
                }
                else
                {
                    if (singer.type == TrackType.MIDI && singer.control_list.ContainsKey(map_key))
                    {
                        singer.control_list.Remove(map_key);
                        model.FreshMidiControlList();
                    }
                }
                return;
            }


            foreach (Ellipse e in ellipseList)
            {
                double y = Canvas.GetTop(e) + e.Height / 2;
                double x = Canvas.GetLeft(e) + e.Width / 2;
                double tick = model.GetLocateTick(x);
                double v = GetVolume(y);
                Point point = new Point(tick, v);
                list.Add(point);
            }
            if (singer.type == TrackType.Singer)
            {
                singer.volume_list = new VolumeMap(list, LinePointHelp.LineType.line);
                // Singer curves default to value 1 where no point applies.
                singer.volume_list.SetDefaultValue(1);
                model.FreshVolumeMap();
            }
            else
            {
                LinePointHelp.LineType line_type = LinePointHelp.LineType.line;
                // On/off controls are stored as point-type maps instead of line-type ones.
                if (MidiControlChangeList.GetControlType(map_key) == MidiControlType.NumberType.OnOff)
                {
                    line_type = LinePointHelp.LineType.point;
                }
                singer.control_list[map_key] = new VolumeMap(list, line_type);
                model.FreshMidiControlList();
            }
        }

        /// <summary>
        /// Sorts ellipses by left edge, then by top. If clearOverlap is set, it keeps only the
        /// first ellipse at each exact center X, which is the topmost one. For example, with two
        /// points at x=40 and tops 20 and 50, the top-20 one stays and the other is removed from
        /// the list and the canvas.
        /// </summary>
        private void ClearOverlapEllipse(bool clearOverlap)
        {
            ellipseList.Sort((Ellipse a, Ellipse b) =>
            {
                double aLeft = Canvas.GetLeft(a);
                double bLeft = Canvas.GetLeft(b);

                double aTop = Canvas.GetTop(a);
                double bTop = Canvas.GetTop(b);
                if (aLeft == bLeft)
                {
                    return aTop.CompareTo(bTop);
                }
                return aLeft.CompareTo(bLeft);
            });

            if (clearOverlap == false)
            {
                return;
            }
            double last = -1;
            List<Ellipse> removeEls = new List<Ellipse>();
            foreach (Ellipse e in ellipseList)
            {
                double x = Canvas.GetLeft(e) + e.Width / 2;
                if (last == x)
                {
                    removeEls.Add(e);
                }
                else
                {
                    last = x;
                }
            }

            foreach (Ellipse e in removeEls)
            {
                ellipseList.Remove(e);
                edit.Children.Remove(e);
            }
        }


        /// <summary>
        /// Rebuilds the filled outline as a closed polygon: from the bottom-left corner, through
        /// every point center, then level to the right edge and down to the bottom-right corner. It
        /// also refreshes the point dots.
        /// </summary>
        private void FreshPath(bool clearOverlap = true)
        {
            m_pg.Clear();
            m_geometry_group.Children.Clear();
            if (model == null || model.GetSelectedSinger() == null)
            {
                return;
            }
            SingerItem singer = model.GetSelectedSinger();
            Color color = GetSingerColor();
            color.A = 0x4d;
            m_path.Fill = new SolidColorBrush(color);
            PathFigure figure = new PathFigure();
            figure.StartPoint = new Point(0, edit.ActualHeight);
            PathSegmentCollection psc = new PathSegmentCollection();
            LineSegment line = new LineSegment();

            double y = edit.ActualHeight;
            Point p;
            if (singer.type == TrackType.Singer)
            {
                // Singer curves start at h/2, which equals GetY(1), the default level.
                y = edit.ActualHeight / 2;
                p = new Point(0, y);
                line.Point = p;
                line.IsSmoothJoin = true;
                psc.Add(line);
            }

            // Sorting here puts the polygon vertices, and later FreshPoint's output, in
            // left-to-right order.
            ClearOverlapEllipse(clearOverlap);

            // MIDI curves run along the bottom until the first point's X, then rise to it. With no
            // points, y stays at the bottom and the fill is empty.
            if (singer.type == TrackType.MIDI && ellipseList.Count > 0)
            {
                double x = Canvas.GetLeft(ellipseList[0]) + ellipseList[0].Width / 2;
                p = new Point(x, edit.ActualHeight);
                line.Point = p;
                line.IsSmoothJoin = true;
                psc.Add(line);
            }
            foreach (Ellipse e in ellipseList)
            {
                double x = Canvas.GetLeft(e) + e.Width / 2;
                double Y = Canvas.GetTop(e) + e.Height / 2;
                p = new Point(x, Y);
                line = new LineSegment();
                line.Point = p;
                line.IsSmoothJoin = true;
                psc.Add(line);
                // After the loop, y holds the last point's height, used for the level line to the
                // right edge.
                y = p.Y;
                EllipseGeometry eg = new EllipseGeometry(p, 0.5, 0.5);
                m_geometry_group.Children.Add(eg);
            }

            line = new LineSegment();
            p = new Point(edit.ActualWidth, y);
            line.Point = p;
            line.IsSmoothJoin = true;
            psc.Add(line);
            line = new LineSegment();
            p = new Point(edit.ActualWidth, edit.ActualHeight);
            line.Point = p;
            line.IsSmoothJoin = true;
            psc.Add(line);

            figure.Segments = psc;
            figure.IsClosed = true;
            figure.IsFilled = true;
            m_pg.Figures.Add(figure);
            if (freshDraw != null)
            {
                freshDraw.Invoke();
            }
        }

        private void edit_MouseEnter(object sender, MouseEventArgs e)
        {
            this.Cursor = Cursors.Cross;
        }

        private void edit_MouseLeave(object sender, MouseEventArgs e)
        {
            this.Cursor = Cursors.Arrow;

        }

        /// <summary>
        /// A click on empty canvas adds a point, except in velocity mode or on a MIDI track with no
        /// control selected. It then redraws, commits to the model and notifies the owner.
        /// </summary>
        private void edit_MouseLeftButtonUp(object sender, MouseButtonEventArgs e)
        {
            if (this.model == null || this.model.GetSelectedSinger() == null)
            {
                return;
            }
            if (velocityMode == true)
            {
                return;
            }
            SingerItem s = this.model.GetSelectedSinger();
            if (s.type == TrackType.MIDI && s.select_control == -1)
            {
                return;
            }

            Point p = e.GetPosition(edit);
            CreateEllipse(p);
            if (ellipseList.Count > 0)
            {
                // The new ellipse is still last here because sorting happens only later, in
                // FreshPath.
                var ellipse = ellipseList[ellipseList.Count - 1];
                Dictionary<string, string> param = new Dictionary<string, string>();
                param["ivar1"] = GetVolumeString(Canvas.GetTop(ellipse), ellipse.Height / 2);
                StatisticsService.GetInstance().Post(StatisticsID.VolumeEdit, "点击", "音量控制", "音频编辑", param);
            }
            FreshPath();
            FreshPoint();
            if (modifyPoint != null)
            {
                modifyPoint.Invoke();
            }
        }

        /// <summary>
        /// Ends a drag. Marking the preview event handled also stops the canvas's
        /// MouseLeftButtonUp, so releasing over a point does not add a new one. The full FreshPath
        /// then merges points left at the same X before FreshPoint commits the result.
        /// </summary>
        private void El_PreviewMouseLeftButtonUp(object sender, MouseButtonEventArgs e)
        {
            e.Handled = true;
            if (select_ellipse != null)
            {
                Dictionary<string, string> param = new Dictionary<string, string>();

                param["ivar1"] = GetVolumeString(Canvas.GetTop(select_ellipse), select_ellipse.Height / 2);
                StatisticsService.GetInstance().Post(StatisticsID.VolumeEdit, "点击", "音量控制", "音频编辑", param);
                select_ellipse.ReleaseMouseCapture();
                select_ellipse = null;
                tips.Visibility = Visibility.Hidden;
                FreshPath();
                FreshPoint();
            }


        }

        private void El_MouseLeave(object sender, MouseEventArgs e)
        {
            this.Cursor = Cursors.Cross;
            if (select_ellipse == null)
            {
                tips.Visibility = Visibility.Hidden;
            }


        }

        /// <summary>
        /// y is the ellipse top and r its radius, so y + r is the center. MIDI tracks show 0..127:
        /// value 1 gives (int)63.5 = 63. Other tracks show the 0..2 value with the N number format.
        /// </summary>
        string GetVolumeString(double y, double r)
        {
            double vol = GetVolume(y + r);
            if (model != null && model.GetSelectedSinger() != null && model.GetSelectedSinger().type == TrackType.MIDI)
            {
                return ((int)(vol / 2 * 127)).ToString();
            }
            return vol.ToString("N");
        }

        /// <summary>
        /// pos is the ellipse's top-left corner. The tip is placed 2r right of and 2r below it, and
        /// flipped to the left or above when it would leave the canvas.
        /// </summary>
        void ShowTips(Point pos, double r)
        {
            tips.Text = GetVolumeString(pos.Y, r);
            tips.Visibility = Visibility.Visible;
            double left = pos.X + 2 * r;
            if (left + tips.ActualWidth > edit.ActualWidth)
            {
                left = pos.X - r - tips.ActualWidth;
            }
            Canvas.SetLeft(tips, left);
            double top = pos.Y + 2 * r;
            if (top + tips.ActualHeight > edit.ActualHeight)
            {
                top = pos.Y - r - tips.ActualHeight;
            }
            Canvas.SetTop(tips, top);
        }

        /// <summary>
        /// Runs only during a drag; the mouse capture keeps events coming even outside the ellipse.
        /// </summary>
        private void El_MouseMove(object sender, MouseEventArgs e)
        {
            if (this.model == null || this.model.GetSelectedSinger() == null)
            {
                return;
            }
            if (select_ellipse != null)
            {
                Point p = e.GetPosition(edit);
                double r = select_ellipse.Width / 2;
                // Converts the pointer to the ellipse's top-left, then clamps so the center stays
                // in 0..width horizontally and within the margins vertically. With r=5 and margin
                // 6, top is kept in 1..h-11, so the center is in 6..h-6.
                p.Offset(-r, -r);
                p.X = Math.Min(Math.Max(p.X, -r), edit.ActualWidth - r);
                p.Y = Math.Min(Math.Max(p.Y, -r + margin), edit.ActualHeight - r - margin);
                Canvas.SetLeft(select_ellipse, p.X);
                Canvas.SetTop(select_ellipse, p.Y);
                // Overlap removal is off while dragging, so passing another point's X does not
                // delete it. The model is only updated on release.
                FreshPath(false);
                if (modifyPoint != null)
                {
                    modifyPoint.Invoke();
                }
                ShowTips(p, r);
            }
        }

        private void El_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            select_ellipse = sender as Ellipse;
            if (select_ellipse != null)
            {
                select_ellipse.CaptureMouse();
            }

        }

        private void El_MouseEnter(object sender, MouseEventArgs e)
        {
            this.Cursor = Cursors.Hand;
            Ellipse el = sender as Ellipse;
            if (el != null)
            {
                ShowTips(new Point(Canvas.GetLeft(el), Canvas.GetTop(el)), el.Width / 2);
            }
        }

        /// <summary>
        /// FreshData rebuilds the ellipses from model ticks via GetTimeX, so they follow the new
        /// scale.
        /// </summary>
        public void ChangeScale(double scaleX, double scaleY)
        {
            scale_x_ = scaleX;
            scale_y_ = scaleY;
            FreshData();
        }

        /// <summary>
        /// Ellipse Y depends on the canvas height through GetY, so a resize rebuilds them.
        /// </summary>
        private void edit_SizeChanged(object sender, SizeChangedEventArgs e)
        {
            FreshData();
        }

        /// <summary>
        /// Clears every point: InitData with an empty list removes the ellipses and redraws, then
        /// FreshPoint with no ellipses clears the track's stored map.
        /// </summary>
        private void recovery_Click(object sender, RoutedEventArgs e)
        {
            if (velocityMode)
            {
                return;
            }

            InitData(new List<Point>());
            FreshPoint();
        }

        /// <summary>
        /// Switches to the given control first, loading its existing points and notifying
        /// freshControl. It then maps the 0..127 value to 0..2: 127 gives 2 (the top margin), 64
        /// gives about 1.008. It only adds and redraws; writing to the model happens in FreshPoint.
        /// </summary>
        public void AddControlChange(long tick, byte key, byte value)
        {
            if (this.map_key != key)
            {
                ResetControlKey(key);
                freshControl?.Invoke(key);
            }
            double x = model.GetTimeX(tick);
            double y = GetY(value * 2d / 127);
            Point pos = new Point(x, y);
            CreateEllipse(pos);
            FreshPath();
        }

        /// <summary>
        /// Entering velocity mode empties the curve and disables the reset button. Leaving only
        /// hides the velocity canvas; the points return on the next FreshData.
        /// </summary>
        public void SetVelocityMode(bool value)
        {
            if (value)
            {
                velocityMode = true;
                VelocityCanvas.Visibility = Visibility.Visible;
                CLearEllipse();
                FreshPath();
                VelocityCanvas.FreshData();
                recovery.IsEnabled = false;
            }
            else
            {
                VelocityCanvas.Visibility = Visibility.Hidden;
                recovery.IsEnabled = true;
                velocityMode = false;

            }
        }

        public void OnSelectItemChanged()
        {
            VelocityCanvas.FreshData();

        }

        /// <summary>
        /// Paints the background, then vertical grid lines only where X falls inside renderRect.
        /// Each loop stops once it passes renderRect's right edge.
        /// </summary>
        protected override void OnRender(DrawingContext drawingContext)
        {
            if (model == null || model.tempo_map == null)
                return;
            int height = (int)this.ActualHeight;
            int width = (int)this.ActualWidth;
            Pen pen = new Pen(new SolidColorBrush(Color.FromArgb((byte)255, (byte)42, (byte)40, (byte)60)), 3);
            Pen pen3 = new Pen(new SolidColorBrush(Color.FromArgb((byte)255, (byte)42, (byte)40, (byte)60)), 1);
            Pen pen2 = new Pen(new SolidColorBrush(Color.FromArgb((byte)255, (byte)42, (byte)40, (byte)60)), 2);
            SolidColorBrush bgBrush = new SolidColorBrush(Color.FromArgb((byte)255, (byte)23, (byte)23, (byte)37));
            Rect destRect = new Rect(0d, 0d, (double)width, (double)height);
            drawingContext.DrawRectangle(bgBrush, null, destRect);
            double xx = 0;
            // Fine grid lines every m_editWidth pixels.
            while (xx < this.ActualWidth)
            {
                if (xx >= renderRect.Left && xx <= renderRect.Right)
                {
                    drawingContext.DrawLine(pen3, new Point(xx, 0), new Point(xx, height));
                }
                else if (xx > renderRect.Right)
                {
                    break;
                }
                xx += model.m_editWidth;
            }
            double maxX = width;
            double startX = 0;
            // Walks the time signature changes (keyed by tick). startX carries over between them,
            // so each signature begins where the previous beat loop stopped.
            var times = DryWetMidiUtilities.ToKeyValueList(model.tempo_map.GetTimeSignatureChanges());
            for (int j = 0; j < times.Count; j++)
            {
                if (startX > renderRect.Right)
                {
                    break;
                }
                var t = times[j];
                int without = 0;
                int denominator = BeatItem.GetBeatLen(t.Value.Denominator);
                int numerator = t.Value.Numerator;

                if (j < times.Count - 1)
                {
                    var next_t = times[j + 1];

                    var ticksFromLastEvent = (next_t.Key - t.Key);

                    var ticksPerQuarterNote = ((TicksPerQuarterNoteTimeDivision)model.tempo_map.TimeDivision).TicksPerQuarterNote;
                    // Segment end in pixels: ticks to the next change, divided by
                    // (ticksPerQuarterNote / 32) in integer math, times MinEditWidth and scale_x_.
                    // With 480 ticks per quarter, 960 ticks gives 64 units of MinEditWidth *
                    // scale_x_.
                    maxX = startX + ticksFromLastEvent * model.MinEditWidth * model.scale_x_ / (ticksPerQuarterNote / 32);
                }
                else
                {
                    maxX = width;
                }
                while (startX < maxX)
                {
                    if (startX > renderRect.Right)
                    {
                        break;
                    }
                    if (startX >= renderRect.Left && startX <= renderRect.Right)
                    {
                        // Every numerator-th beat in a signature gets an extra 3-pixel line over
                        // the 2-pixel beat line.
                        if (without % numerator == 0)
                        {
                            drawingContext.DrawLine(pen, new Point(startX, 0), new Point(startX, height));
                        }
                        drawingContext.DrawLine(pen2, new Point(startX, 0), new Point(startX, height));
                    }
                    without++;
                    startX += denominator * model.MinEditWidth * model.scale_x_;
                }
            }
        }

        /// <summary>
        /// Keeps renderRect twice as wide as the visible rect, so small scrolls need no redraw. A
        /// width change rebuilds it centered on the view. For example, Left 1000 and Width 400 give
        /// 800..1600, which leaves 200 pixels of slack on each side.
        /// </summary>
        public void SetRenderRect(Rect rect)
        {
            VelocityCanvas.SetRenderRect(rect);

            if (renderRect.Width != rect.Width * 2)
            {
                double left1 = rect.Left - rect.Width / 2;
                if (left1 < 0)
                {
                    left1 = 0;
                }
                renderRect = new Rect(left1, 0, rect.Width * 2, this.ActualHeight);
                InvalidateVisual();
            }
            else
            {
                // Once the view comes within half a width of the window's left edge, the window
                // shifts to span rect.Left - rect.Width up to rect.Right, clamped at 0. Scrolling
                // to 950 in the example above gives 550..1350.
                if (rect.Left < renderRect.Left + rect.Width / 2)
                {
                    double left = rect.Left - rect.Width;
                    if (left < 0)
                    {
                        left = 0;
                    }
                    double offset = left - renderRect.Left;
                    if (offset != 0)
                    {
                        renderRect.Offset(offset, 0);
                        InvalidateVisual();
                    }
                }
                else if (rect.Right > renderRect.Right - rect.Width / 2)
                {
                    // The right-edge case mirrors this: the window ends at rect.Right +
                    // rect.Width, capped at the control width. It redraws only if the window
                    // actually moved.
                    double right = rect.Right + rect.Width;
                    if (right > this.ActualWidth)
                    {
                        right = this.ActualWidth;
                    }
                    double offset = right - renderRect.Right;
                    if (offset != 0)
                    {
                        renderRect.Offset(offset, 0);
                        InvalidateVisual();
                    }
                }
            }
        }
    }
}
