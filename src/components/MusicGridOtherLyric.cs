/*
 * Render walks every singer except model.m_tes.select_singer and draws each of that singer's lyric
 * items intersecting renderRect as a 3-pixel horizontal line in the singer's color, halfway down
 * the item's row. The OnRender override itself draws nothing.
 */
using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using static System.Windows.Forms.DataFormats;

namespace dalroren.components
{
    class MusicGridOtherLyric : Canvas
    {

        public model.MusicGridModel model
        {
            get;
            set;
        } = null;
        public Rect renderRect;
        public MusicGridOtherLyric()
        {

        }

        protected override void OnRender(DrawingContext drawingContext)
        {
        }

        private void Render(DrawingContext drawingContext)
        {
            if (this.model == null)
            {
                return;
            }
            int count = 0;
            for (int i = 0; i < this.model.m_tes.singer_list.Count; ++i)
            {
                string sid = this.model.m_tes.singer_list.Values[i].id;
                uint uchColor = this.model.m_tes.singer_list.Values[i].color;
                // The selected singer is skipped here, along with any singer whose lyric list is
                // null.
                if(sid == this.model.m_tes.select_singer)
                {
                    continue;
                }
                SortedList<long, dalroren.model.LyricItem> li = this.model.m_tes.GetLyricItemList(sid);
                if (li == null)
                {
                    continue;
                }
                var mypen = new Pen(new SolidColorBrush(LyricEdit.converToColor(uchColor)), 3);

                // Items are taken in key order, and the loop stops at the first item starting
                // right of renderRect, so ascending keys must match ascending left edges for later
                // visible items to be drawn.
                for (int j = 0; j < li.Count; ++j)
                {
                    Rect lirect = li.Values[j].current_rect;

                    var posx = lirect.Left;
                    // posy is the item's top plus half of m_editHeight, the vertical middle of a
                    // standard row.
                    var posy = lirect.Top + this.model.m_editHeight / 2;
                    var posx1 = posx + lirect.Width;

                    if (posx > this.renderRect.Right)
                    {
                        break;
                    }
                    if (lirect.IntersectsWith(this.renderRect))
                    {
                        drawingContext.DrawLine(mypen, new Point(posx, posy), new Point(posx1, posy));
                        count++;
                    }
                }
            }
        }
    }
}
