/*
 * Keeps every singer's lyric notes in two sorted lists, one keyed by a packed screen position and
 * one by beat ID, and exposes the selected singer's notes as an observable collection of edit
 * boxes. SelectSinger points the working lists at one singer. ChangeRang and EditMoved compare
 * each note's display rectangle with the render rectangle, set its inRange flag, create and place
 * its LyricEdit on a Canvas, and raise Add or Remove events. Event indexes and enumeration count
 * only in-range notes, so the flag must change in step with every event.
 */
using dalroren.components;
using static dalroren.components.Piano;
using System;
using System.Collections;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.Windows;
using System.Windows.Controls;
using static System.Collections.Specialized.NotifyCollectionChangedEventArgs;

namespace dalroren.model {
  /// <summary>
  /// 一个歌手的歌词列表
  /// </summary>
  public class LyricList : INotifyCollectionChanged,
      IEnumerator, //迭代器
      IEnumerable {
    /// <summary>
    /// Invoked once, right after a LyricEdit is created for a note, with the owning singer's ID.
    /// </summary>
    public delegate void InitLyricEditEvent(LyricItem item, string id);
    /// <summary>
    /// Supplies the Y position for a track in Simple key mode; GetDisplayRect falls back to the
    /// note's own Y when this is unset.
    /// </summary>
    public delegate double GetSimpleKeyY(int track, SingerItem si);
    public delegate double GetSimpleEditHeight();

    //当前选中
    public string select_singer {
      get;
      private set;
    }

    public SortedList<string, SingerItem> singer_list { get; private set; } = new SortedList<string, SingerItem>();
    /// <summary>
    /// Point at the selected singer's lists; they are null until a singer is selected, and while
    /// they are null every query returns an empty result.
    /// </summary>
    private SortedList<long, LyricItem> location_list = null;
    private SortedList<long, LyricItem> id_list = null;
    public InitLyricEditEvent initLyricEditEvent = null;
    /// <summary>
    /// Shared cursor for the foreach interface; it must be -1 before an enumeration starts, which
    /// is why GetEnumerator, selection, removal and NotifyReset set it back.
    /// </summary>
    private int current_index;

    /// <summary>
    /// Visible area; notes whose display rectangle does not intersect it are treated as off screen.
    /// </summary>
    private Rect renderRect { get; set; }
    public GetSimpleEditHeight getSimpleEditHeight = null;
    public GetSimpleKeyY getSimpleKeyY = null;
    public event NotifyCollectionChangedEventHandler CollectionChanged;
    protected virtual void OnCollectionChange(NotifyCollectionChangedEventArgs e) {
      CollectionChanged?.Invoke(this, e);
    }

    public bool ContainsSinger(string id) {
      return singer_list.ContainsKey(id);
    }
    /// <summary>
    /// An ID that is already known is ignored, and adding a singer does not select it.
    /// </summary>
    public void AddSinger(string id, string name, SingerInfo info, TrackType type, BaseKeyMode baseKey, KeyTypeMode mode) {
      if (ContainsSinger(id)) {
        return;
      }
      singer_list.Add(id, new SingerItem(id, name, info.DisplayName, info.Color, info.UpPitch, info.LowPitch, type, baseKey, mode));
    }
    /// <summary>
    /// 选中歌手轨道
    /// </summary>
    public bool SelectSinger(string id, bool notify) {
      // Returns true only when the selection actually changes. The order matters: the lists are
      // switched first, then ChangeRang(false) recomputes inRange without events, then existing
      // edits are repositioned for the new singer's key mode, and only after that is a single
      // Reset raised.
      if (!ContainsSinger(id)) {
        return false;
      }
      if (select_singer != id) {
        select_singer = id;
        location_list = singer_list[id].location_list;
        id_list = singer_list[id].id_list;
        this.ChangeRang(false);
        FreshEditToKeyMode();
        current_index = -1;
        if (notify)
          OnCollectionChange(new NotifyCollectionChangedEventArgs(NotifyCollectionChangedAction.Reset));
        return true;
      }
      return false;
    }
    public void RemoveSinger(string id) {
      if (!ContainsSinger(id)) {
        return;
      }
      // The working list is compared by reference to tell whether the removed singer is the
      // selected one; if it is, the view is emptied before the singer is removed.
      if (location_list == singer_list[id].location_list) {
        location_list = null;
        id_list = null;
        current_index = -1;
        OnCollectionChange(new NotifyCollectionChangedEventArgs(NotifyCollectionChangedAction.Reset));
        select_singer = "";
      }
      singer_list.Remove(id);
    }
    public uint GetSingerColor(string id) {
      return singer_list[id].color;
    }

    /// <summary>
    /// 向 List 添加一个数据
    /// </summary>
    public void Add(string id, LyricItem item, bool notify) {
      if (!singer_list.ContainsKey(id)) {
        return;
      }
      // The key packs the rounded left edge into the high 32 bits and the rounded top into bits 16
      // to 31, so the sorted list orders notes left to right and then top to bottom. For example,
      // left 100 and top 20 give 100<<32 plus 20<<16, which is 429498040320.
      long left = (int)Math.Round(item.ori_rect.Left);
      long top = (int)Math.Round(item.ori_rect.Top);
      long index = (left << 32) + (top << 16);
      // A note at an already used rounded position takes the next free key by bumping the low
      // bits, so 429498040320 becomes 429498040321 for a second note there.
      while (singer_list[id].location_list.ContainsKey(index)) {
        index++;
      }
      item.locate = index;
      singer_list[id].location_list.Add(item.locate, item);
      // Keyed by beat ID, so adding two items with the same ID makes SortedList.Add throw.
      singer_list[id].id_list.Add(item.m_bi.ID, item);

      this.CheckCreate(item, id);
      // Only notes of the selected singer that landed in range are announced, and they are
      // announced at their index among in-range notes.
      if (notify && id == select_singer) {

        int ii = this.GetDisplayIndexByEdit(item.edit);
        if (ii >= 0) {
          OnCollectionChange(new NotifyCollectionChangedEventArgs(NotifyCollectionChangedAction.Add, item.edit, ii));
        }
      }
    }
    public void Add(LyricItem item, bool notify) {
      Add(select_singer, item, notify);
    }
    /// <summary>
    /// 修改
    /// </summary>

    public void Modify(string id, LyricItem item) {
      // A changed beat ID or a moved rounded position needs a new key, so the item is removed and
      // re-added without events. For the selected singer, EditMoved then updates its visibility and
      // placement, also without events.
      if (IsIdChanged(id, item) || IsLocateChanged(id, item)) {
        Remove(id, item, false);
        Add(id, item, false);
      }
      if (id == select_singer) {
        this.EditMoved(item, false);
      }
    }
    public void Modify(LyricItem item) {
      Modify(select_singer, item);
    }
    /// <summary>
    /// 删除
    /// </summary>

    public void Remove(string id, LyricItem item, bool notify) {
      if (!singer_list.ContainsKey(id)) {
        return;
      }
      // The display index is taken before removal, while the item still counts, so the Remove
      // event carries its old position.
      int ii = this.GetDisplayIndexByEdit(item.edit);

      // Removal goes by value because the item's stored keys may no longer match its current ID or
      // position.
      if (singer_list[id].location_list.ContainsValue(item)) {
        singer_list[id].location_list.RemoveAt(singer_list[id].location_list.IndexOfValue(item));
      }
      if (singer_list[id].id_list.ContainsValue(item)) {
        singer_list[id].id_list.RemoveAt(singer_list[id].id_list.IndexOfValue(item));
      }

      if (notify && id == select_singer && ii >= 0) {
        OnCollectionChange(new NotifyCollectionChangedEventArgs(NotifyCollectionChangedAction.Remove, item.edit, ii));
        current_index = -1;
      }
    }
    public void Remove(LyricItem item, bool notify) {
      Remove(select_singer, item, notify);
    }
    /// <summary>
    /// 通知重置
    /// </summary>
    public void NotifyReset() {
      // Rewinds the shared cursor so that a listener which re-enumerates after the Reset sees
      // every in-range edit.
      this.Reset();
      OnCollectionChange(new NotifyCollectionChangedEventArgs(NotifyCollectionChangedAction.Reset));
    }
    /// <summary>
    /// 清理
    /// </summary>
    public void Clear() {
      // Does nothing while no singer is selected; otherwise it drops all singers, not only the
      // selected one.
      if (location_list == null || id_list == null) {
        return;
      }
      location_list.Clear();
      id_list.Clear();
      current_index = -1;
      singer_list.Clear();
      select_singer = "";
      OnCollectionChange(new NotifyCollectionChangedEventArgs(NotifyCollectionChangedAction.Reset));
    }

    /// <summary>
    /// Id查找Index
    /// </summary>
    public int GetIndexById(long id) {
      if (location_list == null || id_list == null) {
        return -1;
      }
      // Maps a beat ID to its position in location order.
      LyricItem item = id_list.Values[id_list.IndexOfKey(id)];
      return location_list.IndexOfKey(item.locate);
    }
    /// <summary>
    /// 取出数据index
    /// </summary>
    public LyricItem GetItemByIndex(int index) {
      if (location_list == null || id_list == null) {
        return null;
      }
      if (index < 0 || index >= location_list.Count) {
        return null;
      }
      return location_list.Values[index];
    }
    public LyricItem GetItemById(long id) {
      if (location_list == null || id_list == null) {
        return null;
      }
      return id_list.Values[id_list.IndexOfKey(id)];
    }
    public LyricItem GetItemById(string singer, long id) {
      if (!singer_list.ContainsKey(singer)) {
        return null;
      }
      if (singer_list[singer].location_list == null || singer_list[singer].id_list == null) {
        return null;
      }
      return singer_list[singer].id_list.Values[singer_list[singer].id_list.IndexOfKey(id)];
    }

    /// <summary>
    /// edit对应的位置
    /// </summary>
    public int GetIndexByEdit(LyricEdit edit) {
      if (location_list == null || id_list == null) {
        return -1;
      }
      // Index in full location order, counting out-of-range notes too, unlike
      // GetDisplayIndexByEdit.
      for (int i = 0; i < location_list.Count; i++) {
        if (location_list.Values[i].edit == edit) {
          return i;
        }
      }
      return -1;
    }
    public LyricItem GetItemByEdit(LyricEdit edit) {
      if (location_list == null || id_list == null) {
        return null;
      }
      int idx = GetIndexByEdit(edit);
      if (idx < 0) {
        return null;
      }
      return location_list.Values[idx];
    }


    public int GetCount() {
      if (location_list == null || id_list == null) {
        return 0;
      }
      return location_list.Count;
    }

    //判断两个Id是否相同
    private bool IsIdChanged(String id, LyricItem item) {
      if (!singer_list.ContainsKey(id)) {
        return false;
      }
      // An item missing from the ID list counts as changed, so Modify re-adds it.
      if (!singer_list[id].id_list.ContainsValue(item)) {
        return true;
      }
      // Compares the key the item was stored under with its current beat ID.
      if (singer_list[id].id_list.Keys[singer_list[id].id_list.IndexOfValue(item)] == item.m_bi.ID) {
        return false;
      }
      return true;
    }
    private bool IsLocateChanged(String id, LyricItem item) {
      if (!singer_list.ContainsKey(id)) {
        return false;
      }
      if (!singer_list[id].location_list.ContainsValue(item)) {
        return true;
      }
      // Recomputes the position as Add does and decodes the stored key: the high 32 bits give the
      // left edge, and the mask keeps bits 16 to 31 for the top, dropping the duplicate counter.
      // Key 429498040321 decodes to left 100 and top 20.
      long left = (int)Math.Round(item.ori_rect.Left);
      long top = (int)Math.Round(item.ori_rect.Top);

      long _left = item.locate >> 32;
      long _top = (item.locate & 0x0000ffff0000) >> 16;
      if (left == _left && top == _top) {
        return false;
      }
      return true;
    }
    #region Foreach接口，只Foreach可显示的数据
    public object Current {
      get {
        if (location_list == null || id_list == null) {
          return null;
        }
        // Yields the edit box, not the LyricItem.
        return location_list.Values[current_index].edit;
      }
    }

    IEnumerator IEnumerable.GetEnumerator() {
      Reset();
      return this; // return iterator object
    }
    /// <summary>
    /// Advances past notes whose inRange flag is false, so foreach visits only visible edits; it
    /// returns false once the cursor runs past the last note.
    /// </summary>
    public bool MoveNext() {
      if (location_list == null) {
        return false;
      }
      if (current_index >= location_list.Count - 1) {
        return false;
      }
      current_index++;
      while (current_index < location_list.Count) {
        if (location_list.Values[current_index].inRange) {
          break;
        }
        current_index++;
      }
      if (current_index > location_list.Count - 1) {
        return false;
      }
      return true;
    }
    public void Reset() {
      current_index = -1;
    }
    #endregion

    /// <summary>
    /// 获取编辑框列表
    /// </summary>

    public SortedList<long, LyricItem> GetLyricItemList(string id) {
      if (!singer_list.ContainsKey(id)) {
        return null;
      }
      return singer_list[id].location_list;
    }

    public int GetIndexByPhoneme(PhonemeEdit phoneme) {
      if (location_list == null || id_list == null) {
        return -1;
      }
      for (int i = 0; i < location_list.Count; i++) {
        if (location_list.Values[i].phoneme == phoneme) {
          return i;
        }
      }
      return -1;
    }
    public LyricItem GetItemByPhoneme(PhonemeEdit phoneme) {
      if (location_list == null || id_list == null) {
        return null;
      }
      int ii = GetIndexByPhoneme(phoneme);
      if (ii >= 0) {
        return location_list.Values[ii];
      }
      return null;
    }

    public LyricItem GetLastByPhoneme(PhonemeEdit phoneme) {
      if (location_list == null || id_list == null) {
        return null;
      }
      int ii = GetIndexByPhoneme(phoneme);
      if (ii >= 1) {
        return location_list.Values[ii - 1];
      }
      return null;
    }
    public LyricItem GetNextByPhoneme(PhonemeEdit phoneme) {
      if (location_list == null || id_list == null) {
        return null;
      }
      int ii = GetIndexByPhoneme(phoneme);
      if ((ii >= 0) && (ii < location_list.Count - 1)) {
        return location_list.Values[ii + 1];
      }
      return null;
    }



    public void ChangeSingerColor(string id) {
      if (!singer_list.ContainsKey(id)) {
        return;
      }
      // Recolours every note of that singer, including off-screen notes that already have an edit;
      // a note without an edit gets the colour when CreateEdit builds one.
      foreach (var ll in singer_list[id].location_list) {
        ll.Value.edit?.ChangeColor(singer_list[id].color);
      }
    }

    public void ChangeRang(Rect range) {
      // Keeps a copy of the area and recomputes visibility with events.
      renderRect = new Rect(range.Location, range.Size);
      ChangeRang(true);
    }

    /// <summary>
    /// With notify false, the flags change during the scan and no events are raised. With notify
    /// true, the flags change after the scan so that each event index is right: notes leaving are
    /// announced while they still count and are then unflagged, and notes entering are flagged
    /// first and then announced at their new index.
    /// </summary>
    private void ChangeRang(bool notify = true) {
      if (location_list == null || id_list == null) {
        return;
      }

      int ii = 0;
      List<LyricItem> remove_item = new List<LyricItem>();
      List<LyricItem> add_item = new List<LyricItem>();

      for (int i = 0; i < location_list.Count; i++) {
        LyricItem li = location_list.Values[i];
        //移动判断是相交
        if (GetDisplayRect(li, select_singer).IntersectsWith(renderRect) == false) {
          if (li.inRange) {
            //未通知标志
            if (notify == false) {
              li.inRange = false;
            }
            remove_item.Add(li);
          }
        } else {
          //未通知标志
          if (li.inRange == false) {
            if (notify == false) {
              li.inRange = true;
            }
            add_item.Add(li);
          }

          ii++;
          // Every note in range gets an edit if it lacks one and is repositioned, even when its
          // flag did not change.
          this.CreateEdit(li, select_singer);
          this.MoveEdit(li, select_singer);
        }
      }

      if (notify) {
        // All removals go before additions, because the display indexes of the later events assume
        // the earlier events were already applied.
        foreach (LyricItem li in remove_item) {
          NotifyItemVisible(li, false);
          li.inRange = false;
        }

        foreach (LyricItem li in add_item) {
          li.inRange = true;
          NotifyItemVisible(li, true);
        }


      }
    }
    private void NotifyItemVisible(LyricItem li, bool visible) {
      // Uses the in-range position, so the item's flag must already match what the event reports.
      int ii = GetDisplayIndexByEdit(li.edit);
      if (ii < 0) {
        return;
      }
      if (visible) {
        OnCollectionChange(new NotifyCollectionChangedEventArgs(NotifyCollectionChangedAction.Add, li.edit, ii));
      } else {
        OnCollectionChange(new NotifyCollectionChangedEventArgs(NotifyCollectionChangedAction.Remove, li.edit, ii));
      }
    }
    public void SetConflict(LyricItem li, bool value) {
      // Acts only on a real change; a note without an edit keeps the value, and CreateEdit applies
      // it later.
      if (li.confilicted != value) {
        li.confilicted = value;
        if (li.edit != null) {
          li.edit.SetConflict(value);
        }
      }
    }

    //通知更新
    public void EditMoved(LyricItem li, bool notify) {
      // Previous visibility, compared below so that events fire only on a transition.
      bool ii = li.inRange;

      bool b_in_range = true;
      Rect rect = GetDisplayRect(li, select_singer);
      if (!rect.IntersectsWith(renderRect)) {
        b_in_range = false;
      }
      int old_index = notify ? GetDisplayIndexByEdit(li.edit) : -1;
      li.inRange = b_in_range;

      if (b_in_range) {
        CreateEdit(li, select_singer);//创建编辑框
      }
      // The edit is moved even when out of range, so an existing edit never keeps an old position.
      MoveEdit(li, select_singer);//移动光标框

      if (!notify) {
        return;
      }
      if (ii == b_in_range) {
        return;
      }

      int index = b_in_range ? GetDisplayIndexByEdit(li.edit) : old_index;
      if (index < 0) {
        return;
      }
      if (b_in_range) {
        OnCollectionChange(new NotifyCollectionChangedEventArgs(NotifyCollectionChangedAction.Add, li.edit, index));

      } else {
        OnCollectionChange(new NotifyCollectionChangedEventArgs(NotifyCollectionChangedAction.Remove, li.edit, index));
      }
    }


    /// <summary>
    /// Position of an edit among in-range notes only, which is the index the bound view sees. With
    /// notes A in range, B out and C in, C gets 1 although its location index is 2.
    /// </summary>
    private int GetDisplayIndexByEdit(LyricEdit edit) {
      if (edit == null || location_list == null || id_list == null) {
        return -1;
      }
      int index = -1;
      for (int i = 0; i < location_list.Count; i++) {
        LyricItem item = location_list.Values[i];
        if (item.inRange) {
          index++;
          if (item.edit == edit) {
            return index;
          }
        }
      }
      return -1;
    }
    public void CheckCreate(LyricItem li, string id) {
      if (!singer_list.ContainsKey(id)) {
        return;
      }
      // Notes of other singers are never shown, so they are only marked off screen.
      if (id != select_singer) {
        li.inRange = false;
        return;
      }
      //判断相交
      if (GetDisplayRect(li, id).IntersectsWith(renderRect) == false) {
        li.inRange = false;
        return;
      }
      li.inRange = true;
      this.CreateEdit(li, id);
      this.MoveEdit(li, id);
    }

    //创建编辑框
    private void CreateEdit(LyricItem li, string id) {
      if (!singer_list.ContainsKey(id)) {
        return;
      }
      // The edit is built once per note, and the init callback and the stored conflict and
      // selection state are applied only then. The MIDI style and velocity text are refreshed on
      // every call.
      if (li.edit == null) {
        li.edit = new LyricEdit(singer_list[id].color, singer_list[id].type == TrackType.MIDI);
        initLyricEditEvent?.Invoke(li, id);
        li.edit.SetConflict(li.confilicted);
        li.edit.SetSelected(li.selected);
      }
      li.edit.midi_stlye = singer_list[id].type == TrackType.MIDI;
      if (li.edit.midi_stlye) {
        li.edit.UpdateVolumeText(li.m_bi.Velocity);
      }
    }
    public Rect GetDisplayRect(LyricItem li, string id) {
      // Outside Simple key mode, the note's own rectangle is used. In Simple mode the Y comes from
      // the track through getSimpleKeyY and the height from getSimpleEditHeight, each falling back
      // to the note's values when its delegate is unset. The singer ID must exist, since it is
      // looked up directly.
      if (singer_list[id].keyTypeMode != KeyTypeMode.Simple) {
        return li.current_rect;
      }
      double y = li.current_rect.Y;
      if (getSimpleKeyY != null) {
        y = getSimpleKeyY(li.m_bi.Track, singer_list[id]);
      }
      double h = li.current_rect.Height;
      if (getSimpleEditHeight != null) {
        h = getSimpleEditHeight();
      }
      return new Rect(li.current_rect.Left, y, li.current_rect.Width, h);
    }

    //移动光标框
    private void MoveEdit(LyricItem li, string id) {
      if (li.edit == null) {
        return;
      }
      Rect rect = GetDisplayRect(li, id);
      li.edit.SetText(li.display);
      // Places the edit on its Canvas at the display rectangle with Z index 10, and sets its text
      // each time.
      Canvas.SetLeft(li.edit, rect.Left);
      Canvas.SetTop(li.edit, rect.Top);
      Panel.SetZIndex(li.edit, 10);
      li.edit.Width = rect.Width;
      li.edit.Height = rect.Height;
    }

    public void ChangeDisplayMode(string singer, BaseKeyMode baseKeyMode, KeyTypeMode keyTypeMode) {
      if (!singer_list.ContainsKey(singer)) {
        return;
      }
      singer_list[singer].baseKeyMode = baseKeyMode;
      singer_list[singer].keyTypeMode = keyTypeMode;

      // Only the selected singer's edits are on screen, so other singers just keep the new modes
      // until they are selected.
      if (singer == select_singer) {
        FreshEditToKeyMode();
        ChangeRang(true);
      }
    }

    /// <summary>
    /// Expects a selected singer, since it reads location_list without a null check; it only
    /// repositions edits that already exist.
    /// </summary>
    private void FreshEditToKeyMode() {
      for (int i = 0; i < location_list.Count; i++) {
        if (location_list.Values[i].edit != null) {
          MoveEdit(location_list.Values[i], select_singer);
        }
      }
    }

  }
}
