/*
 * A WPF control where the user picks a lyric item on a grid and shapes a vibrato line over part of
 * it. Moving the pointer highlights the item that model.GetLyricItemByPos finds. A left click
 * enters edit mode, places two draggable vertical markers inside the item, and shows the
 * VibratoEdit window. Dragging a marker or a change in that window redraws the path: getY supplies
 * the base line, and the window supplies the amplitude and frequency curves. OK hands the
 * flattened path's points to finishDraw, while cancel or closing the window discards them.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Shapes;
using dalroren.model;
using dalroren.utility;

namespace dalroren.components
{
    /// <summary>
    /// MusicGridVibrato.xaml 的交互逻辑
    /// </summary>
    public partial class MusicGridVibrato : UserControl
    {
        public delegate double GetY(double x);
        public delegate void FinishDraw(List<Point> points);
        /// <summary>
        /// When true, hover tracking and starting a new edit are both blocked until OK or cancel.
        /// </summary>
        private bool edit_mode = false;
        /// <summary>
        /// hover_item follows the pointer. edit_item is fixed when editing starts, and the drag
        /// handlers clamp the markers to its rectangle.
        /// </summary>
        private LyricItem hover_item = null;
        private LyricItem edit_item = null;
        
        /// <summary>
        /// Each flag is true only between MouseDown and MouseUp on its marker handle, so MouseMove
        /// is ignored otherwise.
        /// </summary>
        private bool pre_drag = false;
        private bool post_drag = false;

        public MusicGridModel model { get; set; }

        private Path m_path = new Path();

        private double scale_x_ = 1;
        private double scale_y_ = 1;

        /// <summary>
        /// Set only in UserControl_Unloaded. Until then, closing the window counts as a cancel and
        /// the window is kept for reuse.
        /// </summary>
        private bool close_edit = false;

        /// <summary>
        /// One window instance is created in the constructor and is shown and hidden for every
        /// edit.
        /// </summary>
        VibratoEdit vibrato_edit;

        public MusicGridVibrato()
        {
            InitializeComponent();
            vibrato_edit = new VibratoEdit();
            vibrato_edit.OnOkButtonClick += btOK_Click;
            vibrato_edit.OnCloseButtonClick += btCancle_Click;
            vibrato_edit.freshDraw += FreshPath;
            vibrato_edit.Closing += Vibrato_edit_Closing;

            m_path.Stroke = Brushes.White;
            m_path.StrokeThickness = 2;
            // The vibrato path is a child of grid, so it is drawn in the same coordinates as the
            // markers.
            grid.Children.Add(m_path);

            postPoint.MouseEnter += PostPoint_MouseEnter;
            postPoint.MouseLeave += PostPoint_MouseLeave;
            postPoint.MouseDown += PostPoint_MouseDown;
            postPoint.MouseMove += PostPoint_MouseMove;
            postPoint.MouseUp += PostPoint_MouseUp;

            prePoint.MouseEnter += PrePoint_MouseEnter;
            prePoint.MouseLeave += PrePoint_MouseLeave;
            prePoint.MouseDown += PrePoint_MouseDown;
            prePoint.MouseMove += PrePoint_MouseMove;
            prePoint.MouseUp += PrePoint_MouseUp;

            // The control starts with all editing chrome hidden.
            ShowModify( Visibility.Hidden );
        }

        private void Vibrato_edit_Closing(object sender, System.ComponentModel.CancelEventArgs e)
        {
            // If the user closes the window, the edit is cancelled and the close is refused, so
            // the same instance can be shown again later.
            if( false == close_edit )
            {
                cancle_Edit();
            }
            e.Cancel = !close_edit;
        }

        /// <summary>
        /// getY maps a grid x to the base y under the vibrato; FreshPath draws nothing while it is
        /// null. finishDraw receives the final points on OK.
        /// </summary>
        public GetY getY;
        public FinishDraw finishDraw;

        /// <summary>
        /// Samples one point per grid unit from the pre marker to the post marker, offsetting each
        /// base y by a sine of an accumulated phase.
        /// </summary>
        private void FreshPath()
        {
            if(getY == null)
            {
                return;
            }

            Point start = new Point(preLine.X1, getY(preLine.X1));
            Point end = new Point(postLine.X1, getY(postLine.X1));
            
            PathFigure pathFigure = new PathFigure();
            pathFigure.StartPoint = start;
            PathSegmentCollection pathSegmentCollection = new PathSegmentCollection();
            // tempY carries the running phase from one sample to the next.
            double tempY = 0;
            for (double x = start.X; x < end.X; x += 1.0)
            {
                // Normalized position between the markers, for example start 100, end 200, x 150
                // gives 0.5. If the markers coincide the loop never runs, so there is no divide by
                // zero.
                double curX = (x - start.X) / (end.X - start.X); 
                // An amplitude value of 1 becomes a 20-unit swing. A frequency value of 1 adds 0.5
                // radians of phase per unit, which gives a period of about 12.6 units.
                double next_ampli = 20.0 * vibrato_edit.GetAmplitudeValue( curX );
                var next_freq = 0.5 * vibrato_edit.GetFrequencyValue( curX );
                double next_x = x;
                double next_y = getY(x);
                // Because the phase accumulates instead of being computed as freq times x, a
                // change in frequency alters the speed without a jump in the curve.
                double index = next_freq + tempY;
                double next_y_2 = next_y;
                // Where the frequency is zero or negative the point stays on the base line, but
                // the phase still takes next_freq.
                if (next_freq > 0)
                {
                    next_y_2 += next_ampli * Math.Sin(index);
                }
                var next = new LineSegment();
                next.Point = new Point(next_x, next_y_2);
                next.IsSmoothJoin = true;
                pathSegmentCollection.Add(next);
                tempY = index;
            }

            pathFigure.Segments = pathSegmentCollection;
            pathFigure.IsClosed = false;

            PathGeometry pathGeometry = new PathGeometry
            {
                Figures = { pathFigure },
            };
            // The geometry is flattened into line segments so btOK_Click can read plain points
            // through GeometryHelp.
            var flatten = pathGeometry.GetFlattenedPathGeometry();
            m_path.Data = flatten;
        }

        private void PrePoint_MouseUp(object sender, MouseButtonEventArgs e)
        {
            (sender as UIElement)?.ReleaseMouseCapture();
            pre_drag = false;
        }

        private void PrePoint_MouseMove(object sender, MouseEventArgs e)
        {
            if(false == pre_drag || edit_item == null)
            {
                return;
            }

            Point currentPoint = e.GetPosition(grid);
            // Keeps the pre marker between the item's left edge and the post marker.
            double l = Math.Min(
                Math.Max(
                    edit_item.current_rect.Left
                    , currentPoint.X
                ),
                postLine.X1
            );

            preLine.X1 = l;
            preLine.X2 = l;
            // Centres the handle on the line.
            Canvas.SetLeft(prePoint, preLine.X1 - prePoint.Width / 2);

            RefreshEditBorder();
            FreshPath();
        }

        /// <summary>
        /// Capturing the mouse keeps move events coming when the pointer slips off the small handle
        /// during a drag.
        /// </summary>
        private void PrePoint_MouseDown(object sender, MouseButtonEventArgs e)
        {
            (sender as UIElement)?.CaptureMouse();
            pre_drag = true;
        }

        private void PrePoint_MouseLeave(object sender, MouseEventArgs e)
        {
            this.Cursor = Cursors.Arrow;
        }

        private void PrePoint_MouseEnter(object sender, MouseEventArgs e)
        {
            this.Cursor = Cursors.SizeWE;
        }

        private void PostPoint_MouseUp(object sender, MouseButtonEventArgs e)
        {
            (sender as UIElement)?.ReleaseMouseCapture();
            post_drag = false;
        }

        private void PostPoint_MouseMove(object sender, MouseEventArgs e)
        {
            if(false == post_drag || edit_item == null)
            {
                return;
            }

            Point currentPoint = e.GetPosition(grid);
            // Keeps the post marker between the pre marker and the item's right edge.
            double l = Math.Min( 
                Math.Max(
                    currentPoint.X
                    , preLine.X1
                ),
                edit_item.current_rect.Right
            );

            postLine.X1 = l;
            postLine.X2 = l;
            Canvas.SetLeft(postPoint, postLine.X1 - postPoint.Width / 2);

            RefreshEditBorder();
            FreshPath();
        }

        private void PostPoint_MouseDown(object sender, MouseButtonEventArgs e)
        {
            (sender as UIElement)?.CaptureMouse();
            post_drag = true;
        }

        private void PostPoint_MouseLeave(object sender, MouseEventArgs e)
        {
            this.Cursor = Cursors.Arrow;
        }

        private void PostPoint_MouseEnter(object sender, MouseEventArgs e)
        {
            this.Cursor = Cursors.SizeWE;
        }

        /// <summary>
        /// Shows or hides all the editing chrome together.
        /// </summary>
        private void ShowModify(Visibility v)
        {
            border.Visibility = v;
            btOK.Visibility = v;
            btCancle.Visibility = v;
            editBorder.Visibility = v;
            preLine.Visibility = v;
            postLine.Visibility = v;
            prePoint.Visibility = v;
            postPoint.Visibility = v;
        }

        /// <summary>
        /// Ends the edit and passes the drawn points to finishDraw. It then clears the geometry so
        /// the next edit starts empty.
        /// </summary>
        private void btOK_Click(object sender, RoutedEventArgs e)
        {
            edit_mode = false;
            ShowModify(Visibility.Hidden);
            vibrato_edit.Hide();

            if (finishDraw != null)
            {
                GeometryHelp geo = new GeometryHelp();
                geo.FreshGeometry(m_path.Data);
                finishDraw(geo.GetPathPoints());
            }
            (m_path.Data as PathGeometry)?.Clear();
        }

        /// <summary>
        /// Shared by the cancel button and the window's close. It is the same as OK except that no
        /// points are delivered.
        /// </summary>
        private void cancle_Edit()
        {
            edit_mode = false;
            ShowModify(Visibility.Hidden);
            vibrato_edit.Hide();
            (m_path.Data as PathGeometry)?.Clear();
        }

        private void btCancle_Click(object sender, RoutedEventArgs e)
        {
            cancle_Edit();
        }

        private void grid_MouseMove(object sender, MouseEventArgs e)
        {
            // Hover highlighting is off during an edit and when there is no model.
            if(edit_mode == true || this.model == null)
            {
                return;
            }
            Point point = e.GetPosition(grid);
            hover_item = this.model.GetLyricItemByPos(point);
            if(hover_item != null)
            {
                itemBorder.Visibility = Visibility.Visible;
                itemBorder.Width = hover_item.current_rect.Width;
                itemBorder.Height = hover_item.current_rect.Height;
                Canvas.SetLeft(itemBorder, hover_item.current_rect.Left);
                Canvas.SetTop(itemBorder, hover_item.current_rect.Top);
            }
            else
            {
                itemBorder.Visibility = Visibility.Hidden;
            }
        }

        private void itemBorder_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            if(edit_mode == true || hover_item == null)
            {
                return;
            }
            
            ShowModify(Visibility.Visible);
            itemBorder.Visibility = Visibility.Hidden;
            edit_mode = true;
            edit_item = hover_item;

            // The frame extends 50 units left and right and 60 above and below the item. For
            // example, Left 200 and Width 80 give a frame from 150 that is 180 wide.
            border.Width = hover_item.current_rect.Width + 100;
            border.Height = hover_item.current_rect.Height + 120;
            double left = hover_item.current_rect.Left - 50;
            double top = hover_item.current_rect.Top - 60;
            Canvas.SetLeft(border, left);
            Canvas.SetTop(border, top);

            // OK sits 55 units inside the frame's right edge and cancel 25 further right. With the
            // example above, that is x 275 and x 300.
            left = border.Width + left - 55;
            Canvas.SetLeft(btOK, left);
            Canvas.SetTop(btOK, top + 10);

            left = left + 25;
            Canvas.SetLeft(btCancle, left);
            Canvas.SetTop(btCancle, top + 10);

            // The pre marker starts at the item's midpoint. Its line runs from 30 above the item
            // to 20 below it, with the handle at the top.
            left = hover_item.current_rect.Left + hover_item.current_rect.Width / 2;
            preLine.X1 = left;
            preLine.X2 = left;
            top = hover_item.current_rect.Top - 30;
            preLine.Y1 = top;
            preLine.Y2 = top + hover_item.current_rect.Height + 50;
            Canvas.SetLeft(prePoint, preLine.X1 - prePoint.Width / 2);
            Canvas.SetTop(prePoint, preLine.Y1 - prePoint.Height / 2);

            // The post marker starts at the item's right edge. Its line runs from 20 above the
            // item to 30 below it, with the handle at the bottom.
            left = hover_item.current_rect.Right;
            postLine.X1 = left;
            postLine.X2 = left;
            top = hover_item.current_rect.Top - 20;
            postLine.Y1 = top;
            postLine.Y2 = top + hover_item.current_rect.Height + 50;
            Canvas.SetLeft(postPoint, postLine.X1 - postPoint.Width / 2);
            Canvas.SetTop(postPoint, postLine.Y2 - postPoint.Height / 2);

            RefreshEditBorder();
            editBorder.Visibility = Visibility.Visible;

            FreshPath();

            // The window is centred on the application's main window, which owns it.
            vibrato_edit.WindowStartupLocation = WindowStartupLocation.CenterOwner;
            vibrato_edit.Owner = Application.Current.MainWindow;
            vibrato_edit.Show();
        }

        private void RefreshEditBorder()
        {
            // The frame spans between the markers, so its width is zero when they meet. Vertically
            // it starts 10 below the pre line's top, which makes it 40 taller than the item.
            editBorder.Width = postLine.X1 - preLine.X1;
            editBorder.Height = preLine.Y2 - preLine.Y1 - 10;
            Canvas.SetLeft(editBorder, preLine.X1);
            Canvas.SetTop(editBorder, preLine.Y1 + 10);
        }

        private void UserControl_Unloaded(object sender, RoutedEventArgs e)
        {
            if (vibrato_edit != null)
            {
                // Setting close_edit first lets the Closing handler allow the real close.
                close_edit = true;
                vibrato_edit.Close();
                vibrato_edit = null;
            }
        }

        public void ChangeScale( double scaleX, double scaleY )
        {
            scale_x_ = scaleX;
            scale_y_ = scaleY;
            RefreshEditBorder();
            // The path is redrawn only while an edit is showing.
            if( (editBorder.Visibility == Visibility.Visible) )
            {
                FreshPath();
            }
        }
    }
}
