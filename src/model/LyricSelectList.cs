/*
 * Holds the selected notes, each paired with a Rectangle shape, and exposes those shapes as an
 * observable collection whose Add and Remove events carry list positions. The class is its own
 * enumerator over one shared cursor, and GetFirstItem finds the leftmost selected note.
 */
using dalroren.components;
using System;
using System.Collections;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.Windows;
using System.Windows.Shapes;
using static System.Collections.Specialized.NotifyCollectionChangedEventArgs;

namespace dalroren.model {
  /// <summary>
  /// 选中列表，提供视图显示某个歌手编辑框
  /// </summary>
  public class SelectItem {
    public Point pos;
    public Size size;
    public Rectangle rect;
    public LyricItem item;
  }
  public class LyricSelectList : INotifyCollectionChanged,
      IEnumerator, //迭代器
      IEnumerable {

    public event NotifyCollectionChangedEventHandler CollectionChanged;
    private int current_index = -1;
    /// <summary>
    /// 选中列表
    /// </summary>
    private List<SelectItem> select_list_ = new List<SelectItem>();
    public int GetCount() {
      return select_list_.Count;
    }
    public bool Exists(Predicate<SelectItem> match) {
      return select_list_.Exists(match);
    }
    public LyricItem GetFirstItem() {
      LyricItem first = null;
      foreach (SelectItem select in select_list_) {
        // Picks the smallest left edge and breaks ties with the smallest top; an empty selection
        // gives null.
        if (first == null || first.ori_rect.Left > select.item.ori_rect.Left) {
          first = select.item;
        } else if (first.ori_rect.Left == select.item.ori_rect.Left) {
          if (first.ori_rect.Top > select.item.ori_rect.Top) {
            first = select.item;
          }
        }
      }
      return first;
    }
    public SelectItem GetItemByIndex(int index) {
      if (index < 0 || index >= select_list_.Count) {
        return null;
      }
      return select_list_[index];
    }
    public void Add(SelectItem item) {
      select_list_.Add(item);
      // The new rectangle is announced at the end of the list.
      OnCollectionChange(new NotifyCollectionChangedEventArgs(NotifyCollectionChangedAction.Add, item.rect, select_list_.Count - 1));
    }
    public void Remove(SelectItem item) {
      // The index is read before removal so the event carries the old position.
      int idx = select_list_.IndexOf(item);
      select_list_.Remove(item);
      OnCollectionChange(new NotifyCollectionChangedEventArgs(NotifyCollectionChangedAction.Remove, item.rect, idx));
    }

    public void RemoveByItem(LyricItem item) {
      foreach (SelectItem select in select_list_) {
        if (item == select.item) {
          Remove(select);
          // Stops right after removing, because the list being iterated has just changed.
          break;
        }
      }
    }
    public void Clear() {
      select_list_.Clear();
      OnCollectionChange(new NotifyCollectionChangedEventArgs(NotifyCollectionChangedAction.Reset));
    }

    private void OnCollectionChange(NotifyCollectionChangedEventArgs e) {
      CollectionChanged?.Invoke(this, e);
    }

    #region Foreach接口，只Foreach可显示的数据
    public object Current {
      get {
        // Enumeration yields the Rectangle shapes, not the selected items.
        return select_list_[current_index].rect;
      }
    }
    public IEnumerator GetEnumerator() {
      Reset();
      return this; // return iterator object
    }
    public bool MoveNext() {
      if (current_index >= select_list_.Count - 1) {
        return false;
      }
      current_index++;
      return true;
    }
    public void Reset() {
      current_index = -1;
    }

    #endregion


  }
}
