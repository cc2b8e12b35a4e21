/*
 * Holds one singer track's identity, colour, pitch range, track type and key display modes
 * together with its lyric notes, volume map and control map. LyricList reads the modes and colour
 * from here when it places and colours edit boxes, and it fills both note lists.
 */
using dalroren.components;
using static dalroren.components.Piano;
using NAudio.Midi;
using NLog.LayoutRenderers;
using System.Collections.Generic;
using System.IO.MemoryMappedFiles;
using System.Windows;

namespace dalroren.model {
  /// <summary>
  /// 歌手信息
  /// </summary>
  public class SingerItem {
    public int select_control;
    public string id;
    public string name;
    public string display_name;
    public uint color;
    public int upPitch; // 音区上限
    public int lowPitch;
    public TrackType type;
    public BaseKeyMode baseKeyMode;
    public KeyTypeMode keyTypeMode;
    /// <summary>
    /// Holds the same LyricItems as id_list, but here they are keyed by the packed position
    /// LyricList assigns, which gives left-to-right order; id_list keys them by beat ID.
    /// </summary>
    public SortedList<long, LyricItem> location_list = new SortedList<long, LyricItem>();

    public SortedList<long, LyricItem> id_list = new SortedList<long, LyricItem>();
    public VolumeMap volume_list = new VolumeMap();
    public ControlMap control_list = new ControlMap();

    public SingerItem(string id, string name, string display_name, uint color,
        int upPitch, int lowPitch, TrackType type, BaseKeyMode baseKeyMode, KeyTypeMode keyTypeMode) {
      this.id = id;
      this.name = name;
      this.color = color;
      this.upPitch = upPitch;
      this.lowPitch = lowPitch;
      this.display_name = display_name;
      this.type = type;
      select_control = -1;
      this.baseKeyMode = baseKeyMode;
      this.keyTypeMode = keyTypeMode;
    }
  }
}
