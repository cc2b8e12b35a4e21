/*
 * Holds one lyric note: its beat data, original and current rectangles, edit boxes, packed
 * location key, display text and state flags.
 */
using dalroren.components;
using System.Windows;

namespace dalroren.model {
  public class LyricItem {
    public BeatItem m_bi;
    public Rect ori_rect;
    public Rect current_rect;
    public LyricEdit edit;
    public PhonemeEdit phoneme;
    public long locate;
    public string display;
    public bool confilicted = false;
    public bool selected = false;
    //标志是否在显示区域中
    public bool inRange = false;
  }
}
