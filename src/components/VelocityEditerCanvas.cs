/*
 * Draws a velocity chart of the model's lyric items and lets a click set the velocity of the item
 * nearest the clicked X. SetRenderRect keeps a horizontal window twice the visible width around
 * the viewport, and drawing skips items outside it. FreshData delays redraws with a 100 ms
 * dispatcher timer that then invalidates the visual. OnRender draws every lyric item in the
 * selected singer's color, then redraws selected items on top in translucent white. UpdateVelocity
 * turns the click's Y back into a 0–127 value and writes it through the model.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;

using dalroren.model;

namespace dalroren.components
{
    public class VelocityEditerCanvas : Canvas
    {
        public MusicGridModel model { get; set; }
        /// <summary>
        /// Starts empty, so the first SetRenderRect call always takes the width-mismatch branch and
        /// builds the window.
        /// </summary>
        Rect renderRect = new Rect();
        System.Windows.Threading.DispatcherTimer _timer;
        public VelocityEditerCanvas()
        {
        }
        //fresh	是否 刷新显示
        public void SetRenderRect(Rect rect, bool fresh)
        {
            // On a width change the window is rebuilt around the viewport: a viewport with left
            // 1000 and width 400 gives a window from 800 to 1600.
            if (this.renderRect.Width != rect.Width * 2)
            {
                double left = rect.Left - rect.Width / 2;
                if (left < 0)
                    left = 0;
                this.renderRect = new Rect(left, 0, rect.Width * 2, this.ActualHeight);
                if (fresh)
                    this.FreshData();
                return;
            }

            // Otherwise the window moves only when the viewport comes within half its width of an
            // edge. With window 800..1600 and viewport 850..1250, 850 < 1000, so the left edge
            // moves to 450 (dx = -350), clamped at 0.
            if (rect.Left < (this.renderRect.Left + rect.Width / 2))
            {
                double left = rect.Left - rect.Width;
                if (left < 0)
                    left = 0;
                double dx = left - this.renderRect.Left;
                if (dx != 0)
                {
                    this.renderRect.Offset(dx, 0);
                    if (fresh)
                        this.FreshData();
                }
            }
            else if (rect.Right > this.renderRect.Right - rect.Width / 2)
            {
                // Moving right is clamped so the window's right edge stays within ActualWidth.
                double right = rect.Right + rect.Width;
                if (right > this.ActualWidth)
                    right = this.ActualWidth;
                double dx = right - this.renderRect.Right;
                if (dx != 0)
                {
                    this.renderRect.Offset(dx, 0);
                    if (fresh)
                        this.FreshData();
                }
            }
        }
        public void FreshData()
        {
            if (_timer == null)
            {
                _timer = new System.Windows.Threading.DispatcherTimer(TimeSpan.FromMilliseconds(100), System.Windows.Threading.DispatcherPriority.Normal, OnStartLazyUpdate, this.Dispatcher);
            }
            // Restarting resets the countdown, so many calls within 100 ms lead to a single
            // repaint.
            _timer.Stop();
            _timer.Start();
        }
        //重绘
        void OnStartLazyUpdate(object sender, EventArgs args)
        {
            // Stopping here makes each FreshData burst fire only once.
            this._timer.Stop();
            this.InvalidateVisual();
        }
        protected override void OnRender(DrawingContext drawingContext)
        {
            this.DrawItems(drawingContext);
        }
        private void DrawItems(DrawingContext drawingContext)
        {
            if (this.model == null)
                return;
            SingerItem singerItem = model.GetSelectedSinger();
            if (singerItem == null)
                return;
            SortedList<long, LyricItem> listLyric = this.model.GetLyricItemList();
            var brush1 = new SolidColorBrush(LyricEdit.converToColor(singerItem.color));
            var pen1 = new Pen(brush1, 1.0);
            for (int i = 0; i < listLyric.Count; i++)
            {
                LyricItem item = listLyric.Values[i];
                // Items only partly inside the window are skipped as well.
                if (item.current_rect.Left < this.renderRect.Left)
                    continue;
                if (item.current_rect.Right > this.renderRect.Right)
                    continue;
                this.DrawItem(item.current_rect.Left, item.current_rect.Width, item.m_bi.Velocity, pen1, brush1, drawingContext);
            }
            List<LyricItem> selected = model.GetSelectedItems();
            var brush2 = new SolidColorBrush(Color.FromArgb(96, 255, 255, 255));
            var pen2 = new Pen(brush2, 1.0);
            for (int i = 0; i < selected.Count; i++)
            {
                LyricItem item = selected[i];
                if (item.current_rect.Left < this.renderRect.Left)
                    continue;
                if (item.current_rect.Right > this.renderRect.Right)
                    continue;
                this.DrawItem(item.current_rect.Left, item.current_rect.Width, item.m_bi.Velocity, pen2, brush2, drawingContext);
            }
        }
        void DrawItem(double left, double width, int velocity, Pen pen, SolidColorBrush brush, DrawingContext drawingContext)
        {
            double radius = 4;
            // Velocity 127 puts the circle centre at radius (top) and 0 puts it at ActualHeight -
            // radius. With height 136 and velocity 64: 4 + 63*128/127 ≈ 67.5.
            double y = radius + (127 - velocity) * (this.ActualHeight - radius * 2) / 127.0;
            drawingContext.DrawLine(pen, new Point(left, y + radius), new Point(left, this.ActualHeight));
            drawingContext.DrawLine(pen, new Point(left + radius, y), new Point(left + width, y));
            drawingContext.DrawEllipse(brush, pen, new Point(left, y), radius, radius);
        }
        //点击中离x最近的item更新值
        public void UpdateVelocity(Point pt)
        {
            List<LyricItem> selected;
            // When any items are selected, only they can be hit; otherwise all lyric items are
            // candidates.
            if (this.model.GetSelectedCount() > 0)
            {
                selected = this.model.GetSelectedItems();
            }
            else
            {
                selected = this.model.GetLyricItemList().Values.ToList();
            }
            // The first pass collects items within 30 px, narrowing minOffset as it goes, so
            // earlier and farther items can stay in the list. The second pass keeps only those at
            // the final minimum, ties included. For offsets 20, 10, 10, all three are collected
            // and the last two are updated.
            double minOffset = 30;
            List <LyricItem> earlyList = new List<LyricItem>();
            foreach (LyricItem item in selected)
            {
                double offset = Math.Abs(pt.X - item.current_rect.Left);
                if (offset <= minOffset)
                {
                    earlyList.Add(item);
                    minOffset = offset;
                }
            }
            foreach (LyricItem item in earlyList)
            {
                if (Math.Abs(pt.X - item.current_rect.Left) == minOffset)
                {
                    double radius = 4;
                    // Clamps the click to [0, height - 2*radius], so y 0 gives 127 and the lower
                    // bound gives 0. The byte cast drops the fraction.
                    double y = Math.Min(Math.Max(pt.Y - radius, 0), this.ActualHeight - 2 * radius);
                    byte newVelocity = (byte)(127 - (y * 127) / (this.ActualHeight - 2 * radius));
                    
                    item.m_bi.Velocity = newVelocity;
                    item.edit?.UpdateVolumeText(newVelocity);
                    this.model.UpdateLyriceItem(item);
                }
            }
        }
    }
}
